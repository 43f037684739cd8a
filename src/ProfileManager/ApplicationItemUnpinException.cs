using System;
using System.Runtime.Serialization;

namespace Intel.SmartPinLib.ProfileManager {
    /// <summary>
    /// A class to handle Unpin application item exceptions
    /// </summary>
    public class ApplicationItemUnpinException : Exception {
        #region Fields
        // application item type, used to identify failed application item
        private ApplicationItemType _type;

        // application item name, used to identify failed application item
        private string _name;

        // a list of application files that failed to unpin, used to identify failed application files
        private ApplicationFileItemList _files = new ApplicationFileItemList();
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the ApplicationItemUnpinException class
        /// </summary>
        public ApplicationItemUnpinException() : base() { }

        /// <summary>
        /// Initializes a new instance of the ApplicationItemUnpinException class
        /// </summary>
        /// <param name="message">the exception message</param>
        public ApplicationItemUnpinException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the ApplicationItemUnpinException class
        /// </summary>
        /// <param name="message">the exception message.</param>
        /// <param name="innerException">the inner exception.</param>
        public ApplicationItemUnpinException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the ApplicationItemUnpinException class
        /// </summary>
        /// <param name="info">serialization info.</param>
        /// <param name="context">streaming context.</param>
        protected ApplicationItemUnpinException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Initializes a new instance of the ApplicationItemUnpinException class
        /// </summary>
        /// <param name="message">the exception message</param>
        /// <param name="type">the application type</param>
        /// <param name="name">the application name</param>
        /// <param name="files">the files</param>
        public ApplicationItemUnpinException(string message, ApplicationItemType type, string name, ApplicationFileItemList files) : base(message) {
            // Type, Name and Files are kept only in fields; the serialization constructor does not
            // restore them, so a serialized copy has default Type, null Name and an empty Files
            // list.
            Type = type;
            // Name goes in as given, null or empty included; nothing here checks it.
            Name = name;
            // The caller's list is stored by reference, so later changes the caller makes to it
            // show up in this exception's Files.
            Files = files;
        }

        /// <summary>
        /// Initializes a new instance of the ApplicationItemUnpinException class
        /// </summary>
        /// <param name="message">the exception message.</param>
        /// <param name="innerException">the inner exception.</param>
        /// <param name="type">the application type</param>
        /// <param name="name">the application name</param>
        /// <param name="files">the files</param>
        public ApplicationItemUnpinException(string message, ApplicationItemType type, string name, ApplicationFileItemList files, Exception innerException) : base(message, innerException) {
            // Same assignments as the four-argument form; only the inner exception passed to the
            // base differs.
            Type = type;
            Name = name;
            Files = files;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Get or set the application type
        /// </summary>
        public ApplicationItemType Type {
            // Defaults to the zero value of ApplicationItemType when no typed constructor was
            // used.
            get {
                return _type;
            }
            set {
                _type = value;
            }
        }

        /// <summary>
        /// Get or set the application name
        /// </summary>
        public string Name {
            // Null unless a typed constructor or the setter gave a name.
            get {
                return _name;
            }
            set {
                _name = value;
            }
        }

        /// <summary>
        /// Get or set the list of files
        /// </summary>
        public ApplicationFileItemList Files {
            // The parameterless, message-only and inner-exception constructors leave this as an
            // empty list, not null; the typed constructors store the list passed in, null
            // included.
            get {
                return _files;
            }
            // Setting null makes Files null, and callers that iterate it without checking will
            // throw.
            set {
                _files = value;
            }
        }
        #endregion
    }
}
