using System;
using System.Runtime.Serialization;

namespace LanlaTra.Startup
{
    /// <summary>
    /// Thrown when the sensors detect and possible error condition that should cause
    /// initialization to not complete
    /// </summary>
    [Serializable]
    public class SensorStartException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SensorStartException"/> class.
        /// </summary>
        public SensorStartException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SensorStartException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public SensorStartException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SensorStartException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public SensorStartException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SensorStartException"/> class.
        /// </summary>
        /// <param name="info">The serialized object data.</param>
        /// <param name="context">The context for the serialization.</param>
        protected SensorStartException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

}
