/*
 * Exception type with the usual message and inner-exception constructors; the Serializable
 * attribute and protected SerializationInfo constructor let it be rebuilt after runtime
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.AspNet.Assess.DataFlow.PersistentXSS.SqlParsers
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
