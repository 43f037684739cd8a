/*
 * Serializable int enum with four progress display states, from Visible through None.
 */
using System;
using System.Xml.Serialization;
namespace Intel.SmartPinLib.ProfileManager {
    [Serializable]
    public enum ProgressVisibility : int {
        Visible = 0,
        Hidden = 1,
        Collapsed = 2,
        None = 3,
    }
}
