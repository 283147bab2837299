/*
 * Exception with no data beyond Exception, thrown by PolicyExporter when the profiler's
 * InitializeRejitProfiler returns false. It offers the usual four constructors, including the
 * protected serialization one.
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

        public ReJitInitializationException(string message) : base(message)
        {
        }

        public ReJitInitializationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ReJitInitializationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
