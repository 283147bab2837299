/*
 * Exception raised to stop an operation that protect rules judged an attack. It derives from
 * SecurityException and can record whether the block happened at entry.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace LanlaTra.Protect
{
	[Serializable]
	public class AttackBlockedException : SecurityException
    {
		public bool BlockedAtEntry { get; internal set; }

		public AttackBlockedException()
		{
		}

		public AttackBlockedException(string message)
			: base(message)
		{
		}

		public AttackBlockedException(string message, bool blockedAtEntry)
			: base(message)
		{
			// Among the constructors, only this one sets BlockedAtEntry; the others leave it
			// false.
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
    }
}
