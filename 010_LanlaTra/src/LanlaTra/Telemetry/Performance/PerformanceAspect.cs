/*
 * Timed performance aspects: request handling, Protect analysis, source analysis and sink
 * analysis.
 */
namespace LanlaTra.Telemetry.Performance
{
    public enum PerformanceAspect
    {
        REQUEST_HANDLING,
        PROTECT_ANALYSIS,
        SOURCE_ANALYSIS,
        SINK_ANALYSIS,
    }
}
