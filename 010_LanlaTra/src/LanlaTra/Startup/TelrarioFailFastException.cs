using System;
using System.Runtime.Serialization;

namespace LanlaTra.Startup
{
    /// <summary>Exception thrown when a terminate signal is received from a terminate error.</summary>
    [Serializable]
    public class TelrarioFailFastException : Exception
    {
        /// <summary>Parameterless constructor.</summary>
        public TelrarioFailFastException() : base(CreateDefaultMessage())
        {
        }

        /// <summary>Constructor</summary>
        /// <param name="inner">Exception to nest inside new <see cref="TelrarioFailFastException"/>.</param>
        public TelrarioFailFastException(Exception inner) : base(CreateDefaultMessage(), inner)
        {
        }

        /// <summary>Constructor used to serialize this object</summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Streaming context</param>
        protected TelrarioFailFastException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// The message names the "agent.dotnet.terminate_on_startup_error" setting and its value
        /// true, so a host stopped by this exception shows which setting caused the stop.
        /// </summary>
        private static string CreateDefaultMessage()
        {
            return string.Format("Telrario sensors failed to initialize and '{0}' was set to '{1}'. ", "agent.dotnet.terminate_on_startup_error", true) + "See the logs for more information.";
        }
    }
}
