/*
 * Exception type that CreateLogFile throws when it cannot open a log file; WriteLogMessage catches
 * this type during rollover. It has the standard constructors, including the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace DalteNo.Utilities
{
    [Serializable]
    public class LoggingException : Exception
    {
        public LoggingException()
        {
        }

        public LoggingException(string message)
            : base(message)
        {
        }

        public LoggingException(string message, Exception exception)
            : base(message, exception)
        {
        }

        protected LoggingException(SerializationInfo serializationInfo, StreamingContext context)
            : base(serializationInfo, context)
        {
        }
    }
}
