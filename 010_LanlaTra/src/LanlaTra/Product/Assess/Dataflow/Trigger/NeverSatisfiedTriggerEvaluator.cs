/*
 * Implements the trigger evaluator contract by rejecting every rule for every call, so triggers
 * evaluated through it never fire.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
    public class NeverSatisfiedTriggerEvaluator : ITriggerEvaluator
    {
        public bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
        {
            return false;
        }
    }
}
