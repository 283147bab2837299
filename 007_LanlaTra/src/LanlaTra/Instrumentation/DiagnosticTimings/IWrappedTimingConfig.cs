/*
 * Read-only timing settings: enable flags, millisecond intervals and limits as ints, and the
 * minimum step time as a decimal.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public interface IWrappedTimingConfig
    {
        bool TimingsEnabled { get; }
        int MinimumSensorOverheadMs { get; }
        int InFlightTimerIntervalMs { get; }
        int MaxInFlightTimerCallbacks { get; }
        decimal MinimumStepTime { get; }
        bool AssessEnabled { get; }
        bool ProtectEnabled { get; }
    }
}
