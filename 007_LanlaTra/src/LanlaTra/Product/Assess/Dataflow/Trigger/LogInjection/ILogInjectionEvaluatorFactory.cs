/*
 * Contract that builds a trigger evaluator from a method signature string.
 */
using LanlaTra.Product.Assess.Dataflow.Trigger;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.LogInjection
{
    public interface ILogInjectionEvaluatorFactory
    {
        ITriggerEvaluator Create(string methodSignature);
    }
}
