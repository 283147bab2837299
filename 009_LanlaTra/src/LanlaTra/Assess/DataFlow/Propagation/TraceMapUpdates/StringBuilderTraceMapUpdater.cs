/*
 * Replaces the trace of a plan's first target with the new one, provided the new trace has fewer
 * events than the shared limit.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class StringBuilderTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IAssessContext assessContext;

        public StringBuilderTraceMapUpdater(IAssessContext assessContext)
        {
            this.assessContext = assessContext;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            var update = plan.Updates[0];

            var trace = update.Trace;
            // At 100 or more events the update is dropped and the target keeps its previous trace,
            // which caps how long a trace can grow.
            if (trace.Events.Count >= PropagationHelper.EventLimit)
            {
                return;
            }

            var target = update.Target;
            // Unlike the single-target updater, an existing trace is overwritten, so the target
            // holds the latest trace.
            if (assessContext.TraceMap.TryGetValue(target, out var _))
            {
                assessContext.TraceMap.Remove(target);
            }
            assessContext.TraceMap.Add(target, trace);
        }
    }
}
