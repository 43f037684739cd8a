/*
 * Declares void open-error and save-error handler signatures, both taking
 * ProfileManagerErrorEventArgs.
 */
namespace Intel.SmartPinLib.ProfileManager {
    public delegate void ProfileManager_OnOpenErrorEventDelegate(object sender,
      ProfileManagerErrorEventArgs e);

    public delegate void ProfileManager_OnSaveErrorEventDelegate(object sender,
      ProfileManagerErrorEventArgs e);
}
