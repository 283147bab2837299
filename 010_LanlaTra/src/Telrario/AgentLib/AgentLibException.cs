/*
 * Defines an exception that can carry an extra stack trace string, which is appended to the
 * managed trace when it is reported.
 */
namespace Telrario.AgentLib
{
    public class AgentLibException : System.Exception
    {
        /// <summary>
        /// Only the (message, nativeStackTrace) constructor sets this; in all other cases it stays
        /// null.
        /// </summary>
        private readonly string _nativeStackTrace;

        public AgentLibException()
        {
        }

        public AgentLibException(string message) : base(message)
        {
        }

        public AgentLibException(string message, string nativeStackTrace) : base(message)
        {
            _nativeStackTrace = nativeStackTrace;
        }

        public AgentLibException(string message, System.Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Empty or null native trace yields the managed trace alone; otherwise the two are joined
        /// directly with no separator, and a null base trace concatenates as empty.
        /// </summary>
        public override string StackTrace => string.IsNullOrEmpty(_nativeStackTrace)
            ? base.StackTrace
            : base.StackTrace + _nativeStackTrace;
    }
}
