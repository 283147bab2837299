using LanlaTra.Instrumentation.Policy.DataFlow;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Xxe
{
    public interface IXxeEvaluatorFactory
    {
        /// <summary>
        /// Builds an XXE evaluator for one TriggerRule.
        /// </summary>
        ITriggerEvaluator Create(TriggerRule rule);
    }
}
