using System;
using System.Runtime.Serialization;
using System.Security;

namespace LanlaTra.Product.Protect
{
	/// <summary>
	/// Serializable with the protected constructor below, so the exception can cross app domain
	/// boundaries.
	/// </summary>
	[Serializable]
	public class AttackBlockedException : SecurityException
	{
		/// <summary>
		/// Default Constructor
		/// </summary>
		public AttackBlockedException()
		{
		}

		/// <summary>
		/// Message constructor
		/// </summary>
		/// <param name="message"></param>
		public AttackBlockedException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Message and inner exception constructor
		/// </summary>
		/// <param name="message"></param>
		/// <param name="ex"></param>
		public AttackBlockedException(string message, Exception ex)
			: base(message, ex)
		{
		}

		/// <summary>
		/// Needed for deserialization; the base class restores its own state.
		/// </summary>
		protected AttackBlockedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
