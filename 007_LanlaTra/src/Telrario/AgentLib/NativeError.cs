/*
 * Holds the message and stack trace of a native library error.
 */
namespace Telrario.AgentLib
{
    public class NativeError
    {
        public string Message { set; get; }
        public string StackTrace { set; get; }
    }
}
