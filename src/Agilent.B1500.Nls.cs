using System;
using System.Globalization;
using System.Resources;
using System.Runtime.Serialization;

namespace Agilent.B1500.Nls
{
    /// <exclude />
    [Serializable]
    public class NlsException : Exception
    {
        #region Constructor
        public NlsException()
            : base()
        {
        }

        /// <summary>
        /// The wrapped error becomes the InnerException. The message itself always comes from the
        /// message texts.
        /// </summary>
        public NlsException(SystemException e)
            : base(null, e)
        {
        }

        public NlsException(NlsException e)
            : base(null, e)
        {
        }
        #endregion
        #region Serializable public constructor
        /// <exclude />
        protected NlsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        #endregion
        #region Public properties
        /// <summary>
        /// The localized text stored for the exception's full type name.
        /// </summary>
        public override string Message
        {
            get { return CreateNlsMessage(GetType().FullName).ToString(); }
        }
        #endregion
        #region Protected implementations
        /// <summary>
        /// A serialization key qualified by the exception's type, so that a field of a subclass
        /// never clashes with the keys that Exception writes.
        /// </summary>
        protected string Qualify(string name)
        {
            return GetType().FullName + "." + name;
        }

        protected virtual NlsMessage CreateNlsMessage(string key)
        {
            return new NlsMessage(key, new object[0]);
        }
        #endregion
    }

    /// <exclude />
    public class NlsMessage
    {
        #region Members
        private static readonly ResourceManager texts =
            new ResourceManager("Agilent.B1500.Nls.Messages", typeof(NlsMessage).Assembly);
        private readonly string key;
        private readonly object[] args;
        #endregion
        #region Constructor
        public NlsMessage(string key, object[] args)
        {
            this.key = key;
            this.args = args;
        }
        #endregion
        #region Object override
        /// <summary>
        /// The format string stored for the key, for the current UI culture, formatted with the
        /// arguments. A key with no stored text gives the key itself.
        /// </summary>
        public override string ToString()
        {
            string format = texts.GetString(key, CultureInfo.CurrentUICulture);
            if (format == null)
                return key;
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        #endregion
    }
}
