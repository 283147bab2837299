/*
 * A SecurityException subclass with the usual constructors, including the serialization one, so
 * callers can throw and catch it apart from other security errors.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace LanlaTra.Product.Protect
{
    [Serializable]
    public class AttackBlockedException : SecurityException
    {
        public AttackBlockedException() { }
        public AttackBlockedException(string message) : base(message) { }
        public AttackBlockedException(string message, Exception ex) : base(message, ex) { }
        protected AttackBlockedException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
