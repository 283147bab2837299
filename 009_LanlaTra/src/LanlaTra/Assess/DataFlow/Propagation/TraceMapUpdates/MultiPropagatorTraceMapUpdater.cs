/*
 * Adds each target in a plan to the trace map, skipping targets that already have a trace.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class MultiPropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IAssessContext assessContext;

        public MultiPropagatorTraceMapUpdater(IAssessContext assessContext)
        {
            this.assessContext = assessContext;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            for (int i = 0; i < plan.Updates.Count; i++)
            {
                var update = plan.Updates[i];
                // An existing trace is kept, not replaced; with three updates where the second
                // target is already mapped, only the first and third are added.
                if (assessContext.TraceMap.TryGetValue(update.Target, out var _) == false)
                {
                    assessContext.TraceMap.Add(update.Target, update.Trace);
                    continue;
                }
            }
        }
    }
}
