/*
 * Trigger evaluator contract: IsSatisfied takes a hash name and a hash algorithm object, and
 * IsCached takes a name string.
 */
using LanlaTra.Product.Assess.Dataflow.Trigger;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.CryptoBadMac
{
    public interface IHashAlgorithmCreateTriggerEvaluator : ITriggerEvaluator
    {
        bool IsSatisfied(object hashName, object hashAlgorithm);
        bool IsCached(string hashName);
    }
}
