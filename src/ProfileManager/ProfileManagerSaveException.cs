/*
 * Exception for a failed profile save. It adds an optional file path to the standard constructor
 * set.
 */
using System;
using System.Runtime.Serialization;
namespace Intel.SmartPinLib.ProfileManager {

    public class ProfileManagerSaveException : System.Exception {
        private string _filePath;

        public ProfileManagerSaveException() : base() {
        }

        public ProfileManagerSaveException(string message) : base(message) {
        }

        public ProfileManagerSaveException(string message, System.Exception innerException) : base(message, innerException) {
        }

        /// <summary>
        /// Restores only base exception data; FilePath is neither written nor read during
        /// serialization, so it comes back null.
        /// </summary>
        protected ProfileManagerSaveException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }

        /// <summary>
        /// Records the path through the FilePath setter; the message-only and parameterless forms
        /// leave it null.
        /// </summary>
        public ProfileManagerSaveException(string message, string filePath) : base(message) {
            FilePath = filePath;
        }

        public ProfileManagerSaveException(string message, string filePath, System.Exception innerException) : base(message, innerException) {
            FilePath = filePath;
        }

        public string FilePath {
            get {
                return _filePath;
            }
            set {
                _filePath = value;
            }
        }
    }
}
