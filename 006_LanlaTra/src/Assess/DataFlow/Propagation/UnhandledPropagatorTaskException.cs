/*
 * Exception type used by PropagatorTaskAction to report an unsupported Task return type, with the
 * usual message, inner-exception and serialization constructors.
 */
using System;
using System.Runtime.Serialization;


namespace LanlaTra.Assess.DataFlow.Propagation
{
    [Serializable]
    public class UnhandledPropagatorTaskException : Exception
    {
        public UnhandledPropagatorTaskException()
        {
        }


        public UnhandledPropagatorTaskException(string message)
            : base(message)
        {
        }

        public UnhandledPropagatorTaskException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Deserialization constructor required for the Serializable attribute to round-trip the
        /// exception.
        /// </summary>
        protected UnhandledPropagatorTaskException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
