/*
 * Exception used when sensor startup cannot continue, for example when PolicyProvider gets no
 * policy XML.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Startup
{
	public class SensorStartException : Exception
	{
		public SensorStartException()
		{
		}

		public SensorStartException(string message) : base(message)
		{
		}

		public SensorStartException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected SensorStartException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
