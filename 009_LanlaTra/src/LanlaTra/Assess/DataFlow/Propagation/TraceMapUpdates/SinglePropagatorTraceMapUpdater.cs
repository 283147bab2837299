/*
 * Records a plan's first update in the trace map unless the target is already tracked.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class SinglePropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IAssessContext assessContext;

        public SinglePropagatorTraceMapUpdater(IAssessContext assessContext)
        {
            this.assessContext = assessContext;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            var update = plan.Updates[0];
            // The first trace stored for a target wins: the new trace is dropped, as are any
            // updates after the first.
            if (assessContext.TraceMap.TryGetValue(update.Target, out var _))
            {
                return;
            }
            assessContext.TraceMap.Add(update.Target, update.Trace);
        }
    }
}
