/*
 * Trigger evaluator that rejects every rule and context, so any action using it stops before
 * building a finding.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger
{
    public class NeverSatisfiedTriggerEvaluator : ITriggerEvaluator
    {
        public bool IsSatisfied(TriggerRule rule, ref DataFlowContext context, TrackingContext tracking)
        {
            return false;
        }
    }
}
