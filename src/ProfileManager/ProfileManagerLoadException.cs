/*
 * Exception for a failed profile load. Besides the standard constructors, it can record the path
 * of the file involved.
 */
using System;
using System.Runtime.Serialization;
namespace Intel.SmartPinLib.ProfileManager {

    public class ProfileManagerLoadException : System.Exception {
        private string _filePath;

        public ProfileManagerLoadException() : base() {
        }

        public ProfileManagerLoadException(string message) : base(message) {
        }

        public ProfileManagerLoadException(string message, System.Exception innerException) : base(message, innerException) {
        }

        /// <summary>
        /// Only the base exception data is restored, and GetObjectData is not overridden, so
        /// FilePath is null after a serialization round trip.
        /// </summary>
        protected ProfileManagerLoadException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }

        /// <summary>
        /// Sets FilePath through the property; the first four constructors leave it null.
        /// </summary>
        public ProfileManagerLoadException(string message, string filePath) : base(message) {
            FilePath = filePath;
        }

        public ProfileManagerLoadException(string message, string filePath, System.Exception innerException) : base(message, innerException) {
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
