/*
 * Exception that AgentPolicyBuilder throws when a policy file cannot be read or its XML cannot be
 * parsed, with the standard serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace DalteNo.Policy {
    [Serializable()]
    public class PolicyFileException : Exception {
        public PolicyFileException() : base() { }
        public PolicyFileException(string message) : base(message) { }
        public PolicyFileException(string message, Exception e) : base(message, e) { }
        protected PolicyFileException(SerializationInfo info, StreamingContext sc) : base(info, sc) { }
    }
}
