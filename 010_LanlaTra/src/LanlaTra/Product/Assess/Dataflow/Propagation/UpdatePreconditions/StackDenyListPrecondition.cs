/*
 * Vetoes a whole trace update plan if any update's top event has a stack matching the rule's stack
 * deny list. Otherwise it approves the plan.
 */
using LanlaTra.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions
{
    public class StackDenyListPrecondition : ITraceUpdatePrecondition
    {
        private readonly DataflowRule _rule;

        public StackDenyListPrecondition(DataflowRule rule)
        {
            _rule = rule;
        }

        public bool ShouldUpdate(TraceUpdatePlan plan)
        {
            // Updates is dereferenced directly, so the plan must already contain updates.
            for (var i = 0; i < plan.Updates!.Count; i++)
            {
                var t = plan.Updates[i].Trace.TopEvent;
                // explicit target stack rejection
                if (t != null && _rule.StackDenyList.Matches(t.Stack))
                {
                    // One match anywhere in the plan blocks every update in it.
                    return false;
                }
            }

            return true;
        }

    }
}
