/*
 * Serializable int enum that separates an application entry from a custom file set.
 */
using System;
using System.Xml.Serialization;
namespace Intel.SmartPinLib.ProfileManager {
    [Serializable]
    public enum ApplicationItemType : int {
        Application = 0,
        CustomFileSet = 1,
    }
}
