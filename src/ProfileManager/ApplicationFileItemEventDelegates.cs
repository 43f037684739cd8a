/*
 * Declares three void handler signatures, for pin, unpin and enabled-change. Each takes a sender
 * and an ApplicationFileItemEventArgs.
 */
namespace Intel.SmartPinLib.ProfileManager {
    public delegate void ApplicationFileItem_OnPinEventDelegate(object sender,
      ApplicationFileItemEventArgs e);
    public delegate void ApplicationFileItem_OnUnpinEventDelegate(object sender,
      ApplicationFileItemEventArgs e);
    public delegate void ApplicationFileItem_OnEnabledChangedEventDelegate(object sender,
      ApplicationFileItemEventArgs e);
}
