/*
 * Exception type for SQL parsing failures, carrying an optional message and inner cause, and
 * marked serializable.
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
        /// Rebuilds the exception from serialized data when it is deserialized.
        /// </summary>
        protected StoredXSSParseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
