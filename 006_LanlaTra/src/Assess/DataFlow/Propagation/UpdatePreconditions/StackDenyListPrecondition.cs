/*
 * Update precondition that vetoes the whole plan when any planned update's trace has a top event
 * whose stack matches the rule's deny list. An empty plan is allowed.
 */
using System.Diagnostics;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Policy;

namespace LanlaTra.Assess.DataFlow.Propagation.UpdatePreconditions
{
    public class StackDenyListPrecondition : ITraceUpdatePrecondition
    {
        private readonly DataFlowRule _rule;

        public StackDenyListPrecondition(
            DataFlowRule rule)
        {
            _rule = rule;
        }

        public bool ShouldUpdate(TraceUpdatePlan plan)
        {
            for (int idx = 0; idx < plan.Updates.Count; idx++)
            {
                // Traces with no top event are skipped rather than treated as matches.
                var evt = plan.Updates[idx].Trace.TopEvent;

                if (evt != null && _rule.StackDenyList.Matches(evt.Stack))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
