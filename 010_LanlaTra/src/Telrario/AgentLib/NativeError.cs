namespace Telrario.AgentLib
{
    /// <summary>
    /// Error details from the native library. They are read after a call
    /// reports a failure.
    /// </summary>
    public class NativeError
    {
        /// <summary>
        /// Either property may be null; callers substitute "&lt;null&gt;" in exception text.
        /// </summary>
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }
}
