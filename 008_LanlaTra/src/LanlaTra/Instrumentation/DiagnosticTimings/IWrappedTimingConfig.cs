/*
 * Read-only timing settings: sensor overhead and in-flight timer interval in milliseconds, a
 * callback cap, a minimum step time, and feature flags.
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
