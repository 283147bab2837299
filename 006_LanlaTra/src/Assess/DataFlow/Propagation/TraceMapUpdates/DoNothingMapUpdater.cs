/*
 * Update policy that leaves the trace map untouched, so a propagation can run without recording
 * anything.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class DoNothingMapUpdater : IPropagatorTraceMapUpdater
    {
        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
        }
    }
}
