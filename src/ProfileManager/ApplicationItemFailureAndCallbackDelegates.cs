/*
 * Declares void pin and unpin failure handlers that take ApplicationItemFailureEventArgs, plus two
 * per-file callbacks: one returns a byte array, the other a bool.
 */
using Intel.SmartPin.Properties;
namespace Intel.SmartPinLib.ProfileManager {
    public delegate void ApplicationItem_OnPinFailureEventDelegate(object sender,
      ApplicationItemFailureEventArgs e);

    public delegate void ApplicationItem_OnUnpinFailureEventDelegate(object sender,
      ApplicationItemFailureEventArgs e);

    public delegate byte[] ProfileItemIsFilePinnedDelegate(
      ApplicationFileItem appFile);
    public delegate bool ProfileItemSafeToUnpinFileDelegate(
      ApplicationFileItem appFile);
}
