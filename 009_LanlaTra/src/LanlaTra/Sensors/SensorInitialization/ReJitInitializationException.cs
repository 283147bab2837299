/*
 * Exception type with the four usual exception constructors, none adding state; the protected one
 * lets the runtime rebuild the exception from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Sensors.SensorInitialization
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
