/*
 * Records a propagation's trace against its target in the thread's trace map, replacing any trace
 * already stored for that target. Only the first update in the plan is used.
 */
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates
{
    public class StringBuilderTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public StringBuilderTraceMapUpdater(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            var update = plan.Updates?[0];

            var trace = update is { }? update.Trace: default;
            // A null trace makes this comparison false, so it is caught by the null check that
            // follows rather than here.
            if (trace?.EventsCount >= PropagationHelper.EventLimit)
            {
                return;
            }

            var target = update is {}? update.Target: default;
            if (target == null || trace == null)
            {
                return;
            }

            // Get threadData
            var threadData = _threadDataContainer.ThreadData;
            var assessContext = threadData.AssessContext;
            var traceMap = assessContext?.TraceMap;
            if (traceMap == null)
            {
                return;
            }

            // Removing the existing entry first lets Add store the new trace when the target
            // already has one.
            if (traceMap.TryGetValue(target, out _))
            {
                traceMap.Remove(target);
            }
            traceMap.Add(target, trace);
        }
    }
}
