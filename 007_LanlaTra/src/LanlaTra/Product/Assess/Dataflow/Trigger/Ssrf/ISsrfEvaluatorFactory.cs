/*
 * Contract that builds a trigger evaluator for a given trigger rule.
 */
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Trigger;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Ssrf
{
    public interface ISsrfEvaluatorFactory
    {
        ITriggerEvaluator Create(TriggerRule rule);
    }
}
