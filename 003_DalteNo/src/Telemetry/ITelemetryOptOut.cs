/*
 * Reports through a synchronous check whether telemetry opt-out is currently active.
 */
namespace DalteNo.Telemetry
{
    public interface ITelemetryOptOut
    {
        bool IsOptOutActive();
    }
}
