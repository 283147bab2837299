using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions
{
    public interface IBeforeTriggerEvaluationFactory
    {
        /// <summary>
        /// Builds one precondition check per TriggerRule.
        /// </summary>
        IBeforeTriggerEvaluation Create(TriggerRule rule);
    }
}
