/*
 * Exception type for errors in a policy file, with the usual constructor set, including the
 * serialization constructor used by [Serializable] exceptions.
 */
using NLog;
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Policy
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

        public PolicyFileException(string message, Exception e) : base(message, e)
        {
        }

        protected PolicyFileException(SerializationInfo info, StreamingContext sc) :base(info,sc)
        {
        }
    }
}
