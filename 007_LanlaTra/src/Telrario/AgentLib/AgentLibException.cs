namespace Telrario.AgentLib
{
    using System;

    /// <summary>
    /// Raised when an interaction with the native AgentLib fails.
    /// </summary>
    public class AgentLibException : System.Exception
    {
        /// <summary>
        /// Holds text from the native side; it is appended after the managed stack trace rather
        /// than replacing it.
        /// </summary>
        private readonly string _nativeStackTrace;

        /// <inheritdoc />
        public AgentLibException()
            : base()
        {
        }

        /// <inheritdoc />
        public AgentLibException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The constructor for AgentLibException taking a message and native stack trace.
        /// </summary>
        /// <param name="message">The exception's message</param>
        /// <param name="nativeStackTrace">The native stack trace associated with the internal native exception</param>
        public AgentLibException(string message, string nativeStackTrace)
            : base(message)
        {
            // Only this constructor sets the native trace; the other constructors leave it null.
            _nativeStackTrace = nativeStackTrace;
        }

        /// <inheritdoc />
        public AgentLibException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <inheritdoc/>
        public override string StackTrace
        {
            get
            {
                // With a null or empty native trace the managed trace is returned unchanged.
                if (! string.IsNullOrEmpty(_nativeStackTrace))
                {
                    // The two traces are joined with no separator, so any line break must come
                    // from the native text.
                    return base.StackTrace + _nativeStackTrace;
                }
                else
                {
                    return base.StackTrace;
                }
            }
        }
    }
}
