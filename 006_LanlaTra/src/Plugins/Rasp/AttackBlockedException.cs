/*
 * Thrown to stop a request when an attack is blocked; being a SecurityException, it offers the
 * usual message, inner-exception and serialization constructors.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace LanlaTra.Plugins.Rasp
{
    [Serializable]
    public class AttackBlockedException : SecurityException
    {
        public AttackBlockedException()
            : base()
        { }

        public AttackBlockedException(string message)
            : base(message)
        { }

        public AttackBlockedException(string message, bool blockedAtEntry)
           : base(message)
        {
            BlockedAtEntry = blockedAtEntry;
        }

        public AttackBlockedException(string message, Exception ex)
            : base(message, ex)
        { }

        protected AttackBlockedException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        /// <summary>
        /// Only the message-and-flag constructor sets this, so every other constructor leaves it
        /// false.
        /// </summary>
        public bool BlockedAtEntry { get; internal set; }
    }
}
