/*
 * Exception type for parse failures, offering the standard message and inner-exception
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.SqlParsers
{
    [Serializable]
    public class StoredXSSParseException : Exception
    {
        public StoredXSSParseException()
        {
        }

        public StoredXSSParseException(string message) : base(message)
        {
        }

        public StoredXSSParseException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data, which the Serializable attribute relies on.
        /// </summary>
        protected StoredXSSParseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
