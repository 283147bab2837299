/*
 * An exception type with no state of its own, whose four constructors each pass their arguments
 * unchanged to the matching Exception constructor.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra {
    [Serializable]
    public class UnhandledWrappedTaskException : Exception
    {
        public UnhandledWrappedTaskException() { }
        public UnhandledWrappedTaskException(string message) : base(message) { }
        public UnhandledWrappedTaskException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Rebuilds the exception from serialized data; the Serializable attribute alone does not
        /// provide this constructor.
        /// </summary>
        protected UnhandledWrappedTaskException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
