/*
 * Updater that ignores every plan, leaving the trace map unchanged when a propagation completes.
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
