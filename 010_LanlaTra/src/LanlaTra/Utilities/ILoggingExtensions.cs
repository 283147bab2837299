using LanlaTra.Model.Trace;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Logging for agent traces.
    /// </summary>
    public interface ILoggingExtensions
    {
        /// <summary>
        /// Log telrario trace, only logging trace data if debug logging enabled
        /// </summary>
        void LogTrace(AssessTrace trace);
    }
}
