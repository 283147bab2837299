/*
 * Applies every update in a plan, adding each target's trace only if that target has no entry yet.
 * Existing entries are kept, and when two updates share a target the first one wins. It expects a
 * plan whose Updates list is not null.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class MultiPropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IAssessContext _assessContext;

        public MultiPropagatorTraceMapUpdater(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            for (var i = 0; i < plan.Updates.Count; i++)
            {
                var item = plan.Updates[i];
                if (!_assessContext.TraceMap.TryGetValue(item.Target, out _))
                {
                    _assessContext.TraceMap.Add(item.Target, item.Trace);
                }
            }
        }
    }
}
