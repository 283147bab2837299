/*
 * Contract that builds a trigger evaluator from a signature string.
 */
using LanlaTra.Product.Assess.Dataflow.Trigger;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.CryptoBadMac
{
    public interface ICryptoBadMacEvaluatorFactory
    {
        ITriggerEvaluator Create(string signature);
    }
}
