/*
 * Exception for a failed sensor startup while the terminate-on-startup-error setting is true. Both
 * public constructors use the same default message, and the protected one restores instances
 * during serialization.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Startup
{
    [Serializable]
    public class TelrarioFailFastException : Exception
    {
        public TelrarioFailFastException() : base(CreateDefaultMessage())
        {
        }

        public TelrarioFailFastException(Exception inner)
            : base(CreateDefaultMessage(), inner)
        {
        }

        protected TelrarioFailFastException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        private static string CreateDefaultMessage()
        {
            // The bool formats as True, so the message reads
            // "...'agent.dotnet.terminate_on_startup_error' was set to 'True'. See the logs for
            // more information."
            return string.Format("Vigil sensors failed to initialize and '{0}' was set to '{1}'. ",
                       "agent.dotnet.terminate_on_startup_error", true) +
                   "See the logs for more information.";
        }
    }
}
