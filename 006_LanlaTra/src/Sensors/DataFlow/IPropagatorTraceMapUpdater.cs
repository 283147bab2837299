/*
 * Contract for updating an assess context's trace map for a target, given the tracking context by
 * reference.
 */
using LanlaTra.Model;

namespace LanlaTra.Sensors.DataFlow
{
    public interface IPropagatorTraceMapUpdater
    {
        void UpdateTraceMap(ref LanlaTra.DataFlow.TrackingContext tracking, object target, IAssessContext assessContext);
    }
}
