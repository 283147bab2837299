/*
 * Writes a plan's first update to the trace map, replacing any trace the target already had.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class SanitizerTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IAssessContext assessContext;

        public SanitizerTraceMapUpdater(IAssessContext assessContext)
        {
            this.assessContext = assessContext;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            // Only the first update is applied; any further updates in the plan are ignored.
            var update = plan.Updates[0];
            if(assessContext.TraceMap.TryGetValue(update.Target, out var _))
            {
                // The old entry is removed before Add so the new trace takes its place.
                assessContext.TraceMap.Remove(update.Target);
            }
            assessContext.TraceMap.Add(update.Target, update.Trace);            
        }
    }
}
