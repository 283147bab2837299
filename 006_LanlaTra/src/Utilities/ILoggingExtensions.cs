using LanlaTra.Model.Trace;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Writes the state of a trace to the log.
    /// </summary>
    public interface ILoggingExtensions
    {
        /// <summary>
        /// Logs a trace
        /// </summary>
        void LogTrace(AssessTrace trace);
    }
}
