/*
 * Contract that builds a trigger evaluator from a trigger rule.
 */
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Trigger;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization
{
    public interface IUntrustedDeserializationEvaluatorFactory
    {
        ITriggerEvaluator Create(TriggerRule rule);
    }
}
