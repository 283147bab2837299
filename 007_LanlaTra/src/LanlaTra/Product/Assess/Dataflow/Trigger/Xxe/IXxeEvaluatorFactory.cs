/*
 * Contract that builds a trigger evaluator from a trigger rule.
 */
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe
{
    public interface IXxeEvaluatorFactory
    {
        ITriggerEvaluator Create(TriggerRule rule);
    }
}
