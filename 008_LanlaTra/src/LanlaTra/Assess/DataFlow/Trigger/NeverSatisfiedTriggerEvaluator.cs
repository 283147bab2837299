/*
 * Supplies a trigger evaluator that ignores its rule, context and tracking inputs and always
 * reports unsatisfied.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger
{
    public class NeverSatisfiedTriggerEvaluator : ITriggerEvaluator
    {
        /// <summary>
        /// The context is passed by reference but never modified here.
        /// </summary>
        public bool IsSatisfied(TriggerRule rule, ref DataFlowContext context, TrackingContext tracking)
        {
            return false;
        }
    }
}
