/*
 * Thrown when the profiler's ReJIT initialization reports failure. It offers the standard
 * exception constructors, including the protected constructor that the Serializable attribute
 * needs for deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Startup
{
	[Serializable]
    public class ReJitInitializationException : Exception
    {
		public ReJitInitializationException()
		{
		}

		public ReJitInitializationException(string message)
			: base(message)
		{
		}

		public ReJitInitializationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected ReJitInitializationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
