/*
 * Event data for profile open and save errors, carrying a file path and an error message as plain
 * settable strings.
 */
using System;
using Intel.SmartPin.Properties;
namespace Intel.SmartPinLib.ProfileManager {

    public class ProfileManagerErrorEventArgs : System.EventArgs {
        private string _filePath;
        private string _errorMessage;

        /// <summary>
        /// Leaves FilePath and ErrorMessage null; a handler can fill them later through the
        /// setters.
        /// </summary>
        public ProfileManagerErrorEventArgs() {
        }

        /// <summary>
        /// ErrorMessage stays null with this overload.
        /// </summary>
        public ProfileManagerErrorEventArgs(string filepath) {
            FilePath = filepath;
        }

        public ProfileManagerErrorEventArgs(string filepath, string errorMessage) {
            FilePath = filepath;
            ErrorMessage = errorMessage;
        }
        public string FilePath {
            get {
                return _filePath;
            }
            set {
                _filePath = value;
            }
        }

        public string ErrorMessage {
            get {
                return _errorMessage;
            }
            set {
                _errorMessage = value;
            }
        }
    }
}
