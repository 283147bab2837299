/*
 * Writes a plan's first update into the current thread's trace map and replaces any trace already
 * stored for that target. Later entries in the plan are ignored. A missing or empty update list, a
 * null first entry, a null target or an absent assess context leaves the map unchanged.
 */
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates
{
    public class SanitizerTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public SanitizerTraceMapUpdater(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            if (plan.Updates is { } updates
                && updates.Count > 0
                && updates[0] is {} update
                && update.Target != null
                && _threadDataContainer.ThreadData.AssessContext?.TraceMap is { } traceMap
            )
            {
                // An existing entry is removed before adding, so the new trace replaces the old
                // one.
                if (traceMap.TryGetValue(update.Target, out _))
                {
                    traceMap.Remove(update.Target);
                    traceMap.Add(update.Target, update.Trace);
                }
                else
                {
                    traceMap.Add(update.Target, update.Trace);
                }
            }
            // else: nothing to update
        }
    }
}
