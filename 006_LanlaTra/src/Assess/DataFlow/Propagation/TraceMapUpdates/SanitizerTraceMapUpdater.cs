/*
 * Applies only the first update in a plan and always ends with that trace stored for its target,
 * replacing any trace already mapped to it. The remove-then-add pair performs the replacement, and
 * any further updates in the plan are ignored.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class SanitizerTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IAssessContext _assessContext;

        public SanitizerTraceMapUpdater(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            var update = plan.Updates[0];
            if (_assessContext.TraceMap.TryGetValue(update.Target, out _))
            {
                _assessContext.TraceMap.Remove(update.Target);
                _assessContext.TraceMap.Add(update.Target, update.Trace);
            }
            else
            {
                _assessContext.TraceMap.Add(update.Target, update.Trace);
            }
        }
    }
}
