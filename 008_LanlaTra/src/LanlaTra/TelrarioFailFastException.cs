/*
 * Defines an exception whose parameterless and inner-exception constructors share one fixed
 * message about failed sensor startup, with any wrapped exception kept as the inner cause.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra
{
    [Serializable]
    public class TelrarioFailFastException : Exception
    {
        public TelrarioFailFastException() : base(CreateDefaultMessage())
        {
        }

        public TelrarioFailFastException(Exception inner) : base(CreateDefaultMessage(), inner)
        {
        }

        /// <summary>
        /// Rebuilds the message from serialized data rather than recreating the default text.
        /// </summary>
        protected TelrarioFailFastException(
          SerializationInfo info,
          StreamingContext context) : base(info, context)
        {
        }

        private static string CreateDefaultMessage()
        {
            // The boxed true formats as "True", giving "...was set to 'True'. See the logs for
            // more information."
            return string.Format("Telrario sensors failed to initialize and '{0}' was set to '{1}'. ", (object)"agent.dotnet.terminate_on_startup_error", (object)true) + "See the logs for more information.";
        }
    }
}
