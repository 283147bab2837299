using System;
using System.Runtime.Serialization;
using System.Security;

namespace LanlaTra.Protect
{
	/// <summary>
	/// Indicates an exception thrown only when a Protect rule 
	/// has blocked a request and the Agent is in Blocking mode.
	/// BlockedAtEntry indicates whether the exception was thrown on method entry or leave
	/// </summary>
	[Serializable]
	public class AttackBlockedException : SecurityException
	{

		/// <summary>
		/// Gets whether the attack was defended at entry
		/// </summary>
		public bool BlockedAtEntry { get; internal set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="AttackBlockedException"/> class.
		/// </summary>
		public AttackBlockedException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AttackBlockedException"/> class.
		/// </summary>
		/// <param name="message"></param>
		public AttackBlockedException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AttackBlockedException"/> class.
		/// </summary>
		/// <param name="message"></param>
		public AttackBlockedException(string message, bool blockedAtEntry)
			: base(message)
		{
			// Only this constructor sets BlockedAtEntry; every other constructor leaves it false,
			// which reads the same as blocked on method leave.
			this.BlockedAtEntry = blockedAtEntry;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AttackBlockedException"/> class.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="ex"></param>
		public AttackBlockedException(string message, Exception ex)
			: base(message, ex)
		{
		}

		/// <summary>
		/// Initializes a new instance of the AttackBlockedException class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data.</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected AttackBlockedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
