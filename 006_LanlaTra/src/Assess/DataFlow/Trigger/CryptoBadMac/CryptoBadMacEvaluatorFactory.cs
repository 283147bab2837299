/*
 * Chooses the trigger evaluator for a weak hash rule by method signature. The two
 * HashAlgorithm.Create overloads get the hash algorithm evaluator, which checks the created
 * object's type. Every other signature gets the default evaluator.
 */
using System;

namespace LanlaTra.Assess.DataFlow.Trigger.CryptoBadMac;

public interface ICryptoBadMacEvaluatorFactory
{
    ITriggerEvaluator Create(string signature);
}

public class CryptoBadMacEvaluatorFactory : ICryptoBadMacEvaluatorFactory
{
    private readonly IHashAlgorithmCreateTriggerEvaluator _hashAlgorithmCreateTriggerEvaluator;
    private readonly DefaultTriggerEvaluator _defaultEvaluator;

    public CryptoBadMacEvaluatorFactory(IHashAlgorithmCreateTriggerEvaluator hashAlgorithmCreateTriggerEvaluator,
                                        DefaultTriggerEvaluator defaultEvaluator)
    {
        _hashAlgorithmCreateTriggerEvaluator = hashAlgorithmCreateTriggerEvaluator;
        _defaultEvaluator = defaultEvaluator;
    }

    public ITriggerEvaluator Create(string signature)
    {
        // Ordinal comparison on the full signature; any other spelling falls through to the
        // default.
        if (signature.Equals("System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create(System.String)", StringComparison.Ordinal)
         || signature.Equals("System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create()", StringComparison.Ordinal))
            return _hashAlgorithmCreateTriggerEvaluator;

        return _defaultEvaluator;
    }
}
