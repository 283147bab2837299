/*
 * Contract that builds, from a trigger rule, a precondition whose ShouldCancelTrigger can cancel
 * that trigger.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions
{
    public interface IBeforeTriggerEvaluationFactory
    {
        IBeforeTriggerEvaluation Create(TriggerRule rule);
    }
}
