/*
 * Exception with the standard constructor set; under [Serializable], the protected
 * SerializationInfo constructor lets serialization rebuild the exception.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Ipc.Sdk.Exceptions
{
    [Serializable]
    public class MessageIdMissMatchException : Exception
    {
        public MessageIdMissMatchException() { }
        public MessageIdMissMatchException(string message) : base(message) { }
        public MessageIdMissMatchException(string message, Exception inner) : base(message, inner) { }
        protected MessageIdMissMatchException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
