/*
 * Records only the first update of a plan in the current thread's trace map. A target that already
 * has a trace keeps it, and the new trace is dropped.
 */
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates
{
    /// <summary>
    /// Supports fast case for single values. Does not support update.
    /// </summary>
    public class SinglePropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public SinglePropagatorTraceMapUpdater(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            // Index 0 is read without checking Updates for null or empty, so the plan must carry
            // at least one update.
            var update = plan.Updates[0];
            // A null update or null target leaves the map unchanged.
            if (update != null && update.Target != null)
            {
                if (_threadDataContainer.ThreadData.AssessContext?.TraceMap is { } traceMap)
                {
                    if (!traceMap.TryGetValue(update.Target, out _))
                    {
                        traceMap.Add(update.Target, update.Trace);
                    }
                }
            }
        }
    }
}
