/*
 * Exception for pin errors that can carry a name and an ApplicationItemList alongside the message
 * and inner exception. Both extra values are plain settable properties and stay null when a
 * constructor without them is used.
 */
using System;

namespace Intel.SmartPinLib.ProfileManager
{
    /// <summary>
    /// An exception that is thrown for pin errors.
    /// </summary>
    public class ProfileItemPinException : Exception
    {
        #region "Variables"

        private string _name;
        private ApplicationItemList _appItems;

        #endregion

        #region "Constructors"

        public ProfileItemPinException() : base() { }
        public ProfileItemPinException(string message) : base(message) { }
        public ProfileItemPinException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Only the base exception data is restored here; Name and AppItems are not read from the
        /// SerializationInfo, so they are null after deserialization.
        /// </summary>
        protected ProfileItemPinException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        /// <summary>
        /// Attaches a name and application list to the message without wrapping another exception.
        /// </summary>
        public ProfileItemPinException(string message, string name, ApplicationItemList appItems) : base(message)
        {
            Name = name;
            AppItems = appItems;
        }
        public ProfileItemPinException(string message, string name, ApplicationItemList appItems, Exception innerException) : base(message, innerException)
        {
            Name = name;
            AppItems = appItems;
        }

        #endregion

        #region "Methods: get, set"

        public string Name
        {
            get { return (_name); }
            set { _name = value; }
        }
        public ApplicationItemList AppItems
        {
            get { return (_appItems); }
            set { _appItems = value; }
        }

        #endregion
    }
}
