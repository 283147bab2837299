/*
 * Defines a SecurityException for blocked attacks that can record whether the block happened at
 * entry; only the constructor taking a bool sets that flag.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace LanlaTra.Protect
{
    [Serializable]
    public class AttackBlockedException : SecurityException
    {
        public AttackBlockedException()
            : base()
        { }

        public AttackBlockedException(string message)
            : base(message)
        {
        }

        public AttackBlockedException(string message, bool blockedAtEntry)
            : base(message)
        {
            this.BlockedAtEntry = blockedAtEntry;
        }

        public AttackBlockedException(string message, Exception ex)
            : base(message, ex)
        {
        }

        protected AttackBlockedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Stays false unless set through that constructor or by code in the same assembly, since
        /// the setter is internal.
        /// </summary>
        public bool BlockedAtEntry { get; internal set; }
    }
}
