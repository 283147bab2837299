/*
 * Writes a plan's first update into the shared trace map, replacing any trace already held for
 * that target.
 */
using System;
using LanlaTra.Assess.DataFlow.Propagation.Updates;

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
            // Only the first update is applied; the plan must hold at least one.
            var update = plan.Updates[0];
            var newTrace = update.Trace;

            // Traces with EventLimit or more events are skipped, so any older entry for the target
            // stays.
            if (newTrace.Events.Count < PropagationHelper.EventLimit)
            {
                var target = update.Target;

                if (_assessContext.TraceMap.TryGetValue(target, out _))
                {
                    _assessContext.TraceMap.Remove(target);
                }

                _assessContext.TraceMap.Add(target, newTrace);
            }
        }
    }
}
