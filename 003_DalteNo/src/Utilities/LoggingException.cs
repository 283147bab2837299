/*
 * Exception type for logging failures, offering the usual constructor set.
 */
using System;
using System.Runtime.Serialization;

namespace DalteNo.Utilities
{
    [Serializable()]
    public class LoggingException : Exception
    {
        public LoggingException()
        {
        }

        public LoggingException(string message) : base(message)
        {
        }

        public LoggingException(string message, Exception exception) : base(message, exception)
        {
        }

        /// <summary>
        /// Lets a serialization formatter rebuild the exception, which the Serializable attribute
        /// needs.
        /// </summary>
        protected LoggingException(SerializationInfo serializationInfo, StreamingContext context) : base(serializationInfo, context)
        {
        }
    }
}
