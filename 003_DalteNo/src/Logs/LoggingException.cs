namespace DalteNo.Logs
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// When there is a problem logging something.
    /// </summary>
    [Serializable]
    public class LoggingException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public LoggingException()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public LoggingException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public LoggingException(string message, Exception exception) : base(message, exception)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected LoggingException(SerializationInfo serializationInfo, StreamingContext context) : base(serializationInfo,
                                                                                                         context)
        {
        }
    }
}
