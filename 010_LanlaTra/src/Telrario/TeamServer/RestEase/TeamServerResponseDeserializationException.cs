using System;
using System.Runtime.Serialization;

namespace Telrario.TeamServer.RestEase
{
    /// <summary>
    /// Serializable with the protected serialization constructor, so the exception can cross
    /// serialization boundaries and keep its message and inner exception.
    /// </summary>
    [Serializable]
    public class TeamServerResponseDeserializationException : Exception
    {
        public TeamServerResponseDeserializationException()
        {
        }

        public TeamServerResponseDeserializationException(string message) : base(message)
        {
        }

        public TeamServerResponseDeserializationException(string message, Exception e) : base(message, e)
        {
        }

        protected TeamServerResponseDeserializationException(SerializationInfo info, StreamingContext sc) : base(info, sc)
        {
        }
    }
}
