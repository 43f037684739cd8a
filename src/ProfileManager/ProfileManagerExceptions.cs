/*
 * Defines two exceptions, one for pin failures and one for unpin failures. Each carries the
 * affected file path and an integer system error code alongside the usual message and optional
 * inner exception. Both classes share the same layout and constructor set, so a handler catching
 * either reads FilePath and SystemErrorCode the same way.
 */
using System;
using System.Runtime.Serialization;

namespace Intel.SmartPinLib.ProfileManager
{
    /// <summary>
    /// Application File Item pin exception.
    /// </summary>
    public class ApplicationFileItemPinException : Exception
    {
        #region Members

        /// <summary>
        /// Holds the path passed to the path-taking constructors and stays null when any other
        /// constructor is used.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// Stays 0 unless a constructor with sysErrCode or the public setter supplies a value.
        /// </summary>
        private int _sysErrCode;
        #endregion Members

        #region Constructors
        public ApplicationFileItemPinException()
            : base()
        {
        }

        public ApplicationFileItemPinException(string message)
            : base(message)
        {
        }

        public ApplicationFileItemPinException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Used by runtime serialization, and only the base Exception data is read from info here.
        /// </summary>
        protected ApplicationFileItemPinException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }

        /// <summary>
        /// The message goes to the base class, while the path and code are stored through the
        /// public properties.
        /// </summary>
        public ApplicationFileItemPinException(string message, string filePath, int sysErrCode)
            : base(message)
        {
            FilePath = filePath;
            SystemErrorCode = sysErrCode;
        }

        public ApplicationFileItemPinException(string message, string filePath, int sysErrCode,
            Exception innerException)
            : base(message, innerException)
        {
            FilePath = filePath;
            SystemErrorCode = sysErrCode;
        }
        #endregion Constructors

        /// <summary>
        /// File Path
        /// </summary>
        public string FilePath
        {
            get { return _filePath; }
            // The public setter lets a catch block fill in or change the path after the exception
            // is built.
            set { _filePath = value; }
        }

        /// <summary>
        /// System Error Code
        /// </summary>
        public int SystemErrorCode
        {
            get { return _sysErrCode; }
            set { _sysErrCode = value; }
        }
    }

    /// <summary>
    /// Application File Item Unpin Exception
    /// </summary>
    public class ApplicationFileItemUnpinException : Exception
    {
        #region Members
        /// <summary>
        /// Mirrors the pin exception and stays null unless a path-taking constructor or the setter
        /// provides it.
        /// </summary>
        private string _filePath;
        private int _sysErrCode;
        #endregion Members

        #region Constructors
        public ApplicationFileItemUnpinException()
            : base()
        {
        }

        public ApplicationFileItemUnpinException(string message)
            : base(message)
        {
        }

        public ApplicationFileItemUnpinException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ApplicationFileItemUnpinException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }

        /// <summary>
        /// Takes its arguments in the same order as the pin version: message, then path, then the
        /// system error code.
        /// </summary>
        public ApplicationFileItemUnpinException(string message, string filePath, int sysErrCode)
            : base(message)
        {
            FilePath = filePath;
            SystemErrorCode = sysErrCode;
        }

        /// <summary>
        /// Adds an inner exception so the underlying failure stays reachable through
        /// InnerException.
        /// </summary>
        public ApplicationFileItemUnpinException(string message, string filePath, int sysErrCode,
            Exception innerException)
            : base(message, innerException)
        {
            FilePath = filePath;
            SystemErrorCode = sysErrCode;
        }
        #endregion Constructors

        /// <summary>
        /// File Path
        /// </summary>
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        /// <summary>
        /// System Error Code
        /// </summary>
        public int SystemErrorCode
        {
            get { return _sysErrCode; }
            set { _sysErrCode = value; }
        }
    }
}
