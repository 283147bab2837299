/*
 * Trigger evaluator whose check always returns false, so any rule evaluated through it never
 * fires, whatever the call context holds.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Tracking;
namespace LanlaTra.Product.Assess.DataFlow.Trigger
{
    public class NeverSatisfiedTriggerEvaluator : ITriggerEvaluator
    {
        public bool IsSatisfied(TriggerRule rule, ref DataFlowContext context, TrackingContext tracking)
        {
            return false;
        }
    }
}
