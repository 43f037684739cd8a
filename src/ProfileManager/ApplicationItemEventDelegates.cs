/*
 * Declares five void handler signatures for application items: pin, unpin, remove file, add file
 * and get files. All share the sender plus ApplicationItemEventArgs shape.
 */
using Intel.SmartPin.Properties;
namespace Intel.SmartPinLib.ProfileManager {
    public delegate void ApplicationItem_OnPinEventDelegate(object sender,
      ApplicationItemEventArgs e);

    public delegate void ApplicationItem_OnUnpinEventDelegate(object sender,
      ApplicationItemEventArgs e);

    public delegate void ApplicationItem_OnRemoveFileEventDelegate(object sender,
      ApplicationItemEventArgs e);
    public delegate void ApplicationItem_OnAddFileEventDelegate(object sender,
      ApplicationItemEventArgs e);
    /// <summary>
    /// Get-files handlers return nothing, so any result can only reach the caller through e or
    /// other shared state.
    /// </summary>
    public delegate void ApplicationItem_OnGetFilesEventDelegate(object sender,
      ApplicationItemEventArgs e);
}
