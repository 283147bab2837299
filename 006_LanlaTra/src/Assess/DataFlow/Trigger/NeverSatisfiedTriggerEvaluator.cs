/*
 * Trigger evaluator that returns false for every rule and call, so a ComposableTriggerAction built
 * with it never creates or reports a finding.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Sensors.Common;
using LanlaTra.Sensors.DataFlow;
using DalteNo.Policy.Dataflow;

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
