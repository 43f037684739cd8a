/*
 * Declares five void handler signatures for profile items: pin, unpin, add or remove an
 * application item, and update complete. Each takes a sender and ProfileItemEventArgs.
 */
using System.Xml.Serialization;
using Intel.SmartPin.Properties;
namespace Intel.SmartPinLib.ProfileManager {
    public delegate void ProfileItem_OnPinEventDelegate(object sender, ProfileItemEventArgs e);
    public delegate void ProfileItem_OnUnpinEventDelegate(object sender, ProfileItemEventArgs e);
    public delegate void ProfileItem_OnAddAppItemEventDelegate(object sender, ProfileItemEventArgs e);
    public delegate void ProfileItem_OnRemoveAppItemEventDelegate(object sender, ProfileItemEventArgs e);
    public delegate void ProfileItem_OnUpdateCompleteEventDelegate(object sender, ProfileItemEventArgs e);
}
