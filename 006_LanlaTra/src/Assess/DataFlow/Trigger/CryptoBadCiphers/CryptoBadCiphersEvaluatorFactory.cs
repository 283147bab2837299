/*
 * Chooses the trigger evaluator for a weak cipher rule by method signature. Only the two
 * SymmetricAlgorithm.Create overloads, with and without a name, get the symmetric algorithm
 * validator, which inspects the created object. Every other signature gets the default evaluator.
 */
using System;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.CryptoBadCiphers;

namespace LanlaTra.Assess.DataFlow.Trigger.CryptoBadCiphers;

public class CryptoBadCiphersEvaluatorFactory : ICryptoBadCiphersEvaluatorFactory
{
    private readonly ISymmetricAlgorithmCreateValidator _symmetricAlgorithmCreateTriggerEvaluator;
    private readonly DefaultTriggerEvaluator _defaultEvaluator;

    public CryptoBadCiphersEvaluatorFactory(ISymmetricAlgorithmCreateValidator symmetricAlgorithmCreateTriggerEvaluator,
                                            DefaultTriggerEvaluator defaultEvaluator)
    {
        _symmetricAlgorithmCreateTriggerEvaluator = symmetricAlgorithmCreateTriggerEvaluator;
        _defaultEvaluator = defaultEvaluator;
    }

    public ITriggerEvaluator Create(string signature)
    {
        // Matching is ordinal and on the whole signature string, so any difference in spacing or
        // type names falls through to the default.
        if (signature.Equals("System.Security.Cryptography.SymmetricAlgorithm System.Security.Cryptography.SymmetricAlgorithm.Create(System.String)", StringComparison.Ordinal)
         || signature.Equals("System.Security.Cryptography.SymmetricAlgorithm System.Security.Cryptography.SymmetricAlgorithm.Create()", StringComparison.Ordinal))
            return _symmetricAlgorithmCreateTriggerEvaluator;

        return _defaultEvaluator;
    }
}
