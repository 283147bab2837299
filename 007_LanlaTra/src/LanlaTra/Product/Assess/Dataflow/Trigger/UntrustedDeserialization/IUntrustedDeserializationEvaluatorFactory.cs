using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Trigger;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization
{
    public interface IUntrustedDeserializationEvaluatorFactory
    {
        /// <summary>
        /// Builds an evaluator for one TriggerRule.
        /// </summary>
        ITriggerEvaluator Create(TriggerRule rule);
    }
}
