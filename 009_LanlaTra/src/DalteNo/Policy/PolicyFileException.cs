/*
 * A serializable exception carrying a message and an optional inner exception. The protected
 * constructor rebuilds it from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace DalteNo.Policy
{
    [Serializable]
    public class PolicyFileException : Exception
    {
        public PolicyFileException()
        {
        }

        public PolicyFileException(string message)
            : base(message)
        {
        }

        public PolicyFileException(string message, Exception e)
            : base(message, e)
        {
        }
        protected PolicyFileException(SerializationInfo info, StreamingContext sc)
            : base(info, sc)
        {
        }
    }

}
