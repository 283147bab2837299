/*
 * Exception type that adds no data beyond Exception and supplies the usual four constructors,
 * including the protected one that rebuilds a [Serializable] instance from SerializationInfo.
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

        protected StoredXSSParseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
