/*
 * Updater whose method ignores the plan, leaving the trace map untouched.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class DoNothingMapUpdater : IPropagatorTraceMapUpdater
    {
        public void UpdateTraceMap(TraceUpdatePlan plan) { }
    }
}
