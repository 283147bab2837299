/*
 * Applies only the first update in a plan, adding its trace when the target is not yet in the
 * trace map. A target that already has a trace keeps it, so its earlier history is not
 * overwritten, and any remaining updates are ignored.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class SinglePropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IAssessContext _assessContext;

        public SinglePropagatorTraceMapUpdater(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            var update = plan.Updates[0];
            if (!_assessContext.TraceMap.TryGetValue(update.Target, out _))
            {
                _assessContext.TraceMap.Add(update.Target, update.Trace);
            }
        }
    }
}
