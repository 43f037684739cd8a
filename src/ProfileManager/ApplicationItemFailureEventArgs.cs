using System;

namespace Intel.SmartPinLib.ProfileManager {
    /// <summary>
    /// A class to contain the arguments passed when ApplicationItem failures occur
    /// </summary>
    public class ApplicationItemFailureEventArgs : EventArgs {
        #region Fields
        // a list of app files that failed to install, or uninstall
        private ApplicationFileItemList _appFiles = new ApplicationFileItemList();
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the ApplicationItemFailureEventArgs class
        /// </summary>
        public ApplicationItemFailureEventArgs() : base() { }

        /// <summary>
        /// Initializes a new instance of the ApplicationItemFailureEventArgs class
        /// </summary>
        /// <param name="appFiles">a list of app files that failed to install, or uninstall</param>
        public ApplicationItemFailureEventArgs(ApplicationFileItemList appFiles) : base() {
            // This replaces the empty list from the field initializer; passing null leaves
            // AppFiles null rather than empty.
            AppFiles = appFiles;
        }
        #endregion

        #region Properties

        /// <summary>
        /// A list of app files that failed to install, or uninstall
        /// </summary>
        public ApplicationFileItemList AppFiles {
            // Without the list constructor this is an empty list, never null, so handlers can
            // iterate without a check.
            get {
                return _appFiles;
            }
            // The setter takes null too, after which the never-null rule no longer holds.
            set {
                _appFiles = value;
            }
        }
        #endregion
    }
}
