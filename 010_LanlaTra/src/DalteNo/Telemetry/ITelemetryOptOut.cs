namespace DalteNo.Telemetry
{
    /// <summary>
    /// This interface provides an abstraction for determining if the user
    /// of the present library has opted out of participating in the metrics.
    /// </summary>
    public interface ITelemetryOptOut
    {
        /// <summary>
        /// Determines if the the sensors/profiler telemetry opt out status is active, if it is,
        /// then no transmission of telemetry data should occur and telemetry calls we stop.
        /// </summary>
        bool IsOptOutActive();
    }
}
