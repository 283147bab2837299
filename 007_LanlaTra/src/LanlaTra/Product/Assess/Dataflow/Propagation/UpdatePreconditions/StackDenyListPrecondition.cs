/*
 * Rejects a plan when the stack of any update's top event matches the rule's stack deny list.
 * Updates without a top event are skipped, so a plan whose traces have no events passes. Updates
 * must be non-null.
 */
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;

public class StackDenyListPrecondition : ITraceUpdatePrecondition
{
    private readonly DataFlowRule _rule;

    public StackDenyListPrecondition(DataFlowRule rule)
    {
        _rule = rule;
    }

    public bool ShouldUpdate(TraceUpdatePlan plan)
    {
        for (var i = 0; i < plan.Updates!.Count; i++)
        {
            AssessEvent? last = plan.Updates[i].Trace.TopEvent;
            if (last != null)
            {
                if (_rule.StackDenyList.Matches(last.Stack))
                {
                    return false;
                }
            }
        }

        return true;
    }
}
