/*
 * Raised by PolicyExporter when the profiler's ReJIT initialization export returns false. The
 * protected constructor lets the Serializable exception be rebuilt from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Profiler
{
	[Serializable]
	public class ReJitInitializationException : Exception
	{
		public ReJitInitializationException()
		{ }

		public ReJitInitializationException(string message)
			: base(message)
		{ }

		public ReJitInitializationException(string message, Exception innerException)
			: base(message, innerException)
		{ }

		protected ReJitInitializationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }
	}
}
