/*
 * Applies the first update in a plan, replacing any trace already stored for the target so the
 * newest trace wins. A trace that has reached the shared event cap of 100 is dropped and the map
 * is left as it was. This stops a target's stored trace from growing past the cap.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class StringBuilderTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IAssessContext _assessContext;

        public StringBuilderTraceMapUpdater(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            var update = plan.Updates[0];
            var trace = update.Trace;
            if (trace.Events.Count >= PropagationHelper.EventLimit)
            {
                return;
            }

            var updateTarget = update.Target;
            if (_assessContext.TraceMap.TryGetValue(updateTarget, out _))
            {
                _assessContext.TraceMap.Remove(updateTarget);
                _assessContext.TraceMap.Add(updateTarget, trace);
            }
            else
            {
                _assessContext.TraceMap.Add(updateTarget, trace);
            }
        }
    }
}
