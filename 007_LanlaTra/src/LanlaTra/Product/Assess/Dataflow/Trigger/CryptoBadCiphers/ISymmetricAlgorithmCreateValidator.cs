/*
 * Trigger evaluator contract: IsSatisfied judges an algorithm name together with its symmetric
 * algorithm object, and IsCached asks about a name string.
 */
using LanlaTra.Product.Assess.Dataflow.Trigger;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.CryptoBadCiphers
{
    public interface ISymmetricAlgorithmCreateValidator : ITriggerEvaluator
    {
        bool IsSatisfied(object algName, object symmetricAlgorithm);
        bool IsCached(string algName);
    }
}
