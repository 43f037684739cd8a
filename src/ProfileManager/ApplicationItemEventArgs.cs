using System;

namespace Intel.SmartPinLib.ProfileManager {
    /// <summary>
    /// A class to contain the arguments passed as part of an ApplicationItem event
    /// </summary>
    public class ApplicationItemEventArgs : EventArgs {
        #region Fields
        // app to pin or unpin
        private ApplicationItem _appItem;

        // app file to install
        private ApplicationFileItem _appFile;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the ApplicationItemEventArgs class
        /// </summary>
        public ApplicationItemEventArgs() : base() { }

        /// <summary>
        /// Initializes a new instance of the ApplicationItemEventArgs class
        /// </summary>
        /// <param name="app">an ApplicationItem to pin or unpin</param>
        public ApplicationItemEventArgs(ApplicationItem app) : base() {
            // Only App is set here, so AppFile stays null; handlers must allow for a missing file
            // when this constructor is used.
            App = app;
        }

        /// <summary>
        /// Initializes a new instance of the ApplicationItemEventArgs class
        /// </summary>
        /// <param name="app">an ApplicationItem to pin or unpin</param>
        /// <param name="appFile">an ApplicationFileItem to install</param>
        public ApplicationItemEventArgs(ApplicationItem app, ApplicationFileItem appFile) : base() {
            // App and AppFile are stored as given, with no null check; either may be null in the
            // event a handler receives.
            App = app;
            AppFile = appFile;
        }
        #endregion

        #region Properties

        /// <summary>
        /// The ApplicationItem to pin or unpin
        /// </summary>
        public ApplicationItem App {
            // Returns the stored reference, so a handler that changes the item changes the
            // raiser's own object.
            get {
                return _appItem;
            }
            set {
                _appItem = value;
            }
        }

        /// <summary>
        /// Any ApplicationFileItem to install
        /// </summary>
        public ApplicationFileItem AppFile {
            // Null unless the two-argument constructor or the setter supplied a file.
            get {
                return _appFile;
            }
            set {
                _appFile = value;
            }
        }
        #endregion
    }
}
