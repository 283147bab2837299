/*
 * Defines an exception type with the usual constructor set, including the serialization
 * constructor.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Sensors
{
	[Serializable]
	public class UnhandledWrappedTaskException : Exception
	{
		public UnhandledWrappedTaskException()
		{
		}

		public UnhandledWrappedTaskException(string message)
			: base(message)
		{
		}

		public UnhandledWrappedTaskException(string message, Exception inner)
			: base(message, inner)
		{
		}

		/// <summary>
		/// The runtime uses this constructor to rebuild the exception's message and inner exception
		/// from serialized data.
		/// </summary>
		protected UnhandledWrappedTaskException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
