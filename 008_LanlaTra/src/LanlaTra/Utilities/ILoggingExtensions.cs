/*
 * Logs a single assess trace through one method.
 */
using LanlaTra.Model.Trace;

namespace LanlaTra.Utilities
{
    public interface ILoggingExtensions
    {
        void LogTrace(AssessTrace trace);
    }
}
