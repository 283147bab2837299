/*
 * Trace map updater that does nothing, so applying a plan leaves the map unchanged.
 */
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;

public class DoNothingMapUpdater : IPropagatorTraceMapUpdater
{
    public void UpdateTraceMap(TraceUpdatePlan plan)
    {
    }
}
