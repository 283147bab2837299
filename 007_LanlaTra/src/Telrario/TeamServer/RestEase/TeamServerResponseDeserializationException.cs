using System;
using System.Runtime.Serialization;

namespace Telrario.TeamServer.RestEase
{
    /// <summary>
    /// Serializable so the exception can cross serialization boundaries; the protected constructor
    /// restores it from SerializationInfo.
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

        protected TeamServerResponseDeserializationException(SerializationInfo info, StreamingContext sc)
            : base(info, sc)
        {
        }
    }
}
