/*
 * Contract for building a trigger evaluator from a trigger rule.
 */
using DalteNo;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf
{
    public interface ISsrfEvaluatorFactory
    {
        ITriggerEvaluator Create(TriggerRule rule);
    }
}
