using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates
{
    /// <summary>
    /// Add all traces to the map. Partial updates (parameters, edges)
    /// are possible and must be preferred eg for String.Concat.
    /// </summary>
    public class MultiPropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        /// <summary>
        /// Gives access to the per-thread data that holds the request's trace map.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;

        public MultiPropagatorTraceMapUpdater(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            // Does nothing when there is no assess context or trace map, such as outside a tracked
            // request.
            if (_threadDataContainer.ThreadData.AssessContext?.TraceMap is { } traceMap)
            {
                // Updates must not be null here; a plan that has never had AddTrace called throws.
                for (int i = 0; i < plan.Updates.Count; i++)
                {
                    var update = plan.Updates[i];
                    // Existing traces are kept; a target already in the map is not overwritten.
                    // Only new targets are added.
                    if (!traceMap.TryGetValue(update.Target, out _))
                    {
                        traceMap.Add(update.Target, update.Trace);
                    }
                }
            }
            // else: nothing to update
        }
    }
}
