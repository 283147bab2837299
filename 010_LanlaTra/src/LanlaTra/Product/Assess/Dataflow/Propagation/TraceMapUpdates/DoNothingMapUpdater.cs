/*
 * Map updater that ignores every plan and leaves the trace map unchanged.
 */
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates
{
    public class DoNothingMapUpdater : IPropagatorTraceMapUpdater
    {
        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            return;
        }
    }
}
