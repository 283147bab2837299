using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Trigger;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Ssrf
{
    public interface ISsrfEvaluatorFactory
    {
        /// <summary>
        /// Builds an SSRF evaluator for one TriggerRule.
        /// </summary>
        ITriggerEvaluator Create(TriggerRule rule);
    }
}
