/*
 * Picks the trigger evaluator for a method signature. The two HashAlgorithm.Create overloads get
 * the injected hash-algorithm evaluator, and every other signature gets the default evaluator.
 * Both evaluators come in through the constructor and are returned as they are, so callers share
 * the same instances.
 */
using LanlaTra.Instrumentation;
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.CryptoBadMac
{
    public class CryptoBadMacEvaluatorFactory : ICryptoBadMacEvaluatorFactory
    {
        private readonly IHashAlgorithmCreateTriggerEvaluator _hashAlgorithmCreateTriggerEvaluator;
        private readonly DefaultTriggerEvaluator _defaultEvaluator;

        public CryptoBadMacEvaluatorFactory(
            IHashAlgorithmCreateTriggerEvaluator hashAlgorithmCreateTriggerEvaluator,
            DefaultTriggerEvaluator defaultEvaluator)
        {
            _hashAlgorithmCreateTriggerEvaluator = hashAlgorithmCreateTriggerEvaluator;
            _defaultEvaluator = defaultEvaluator;
        }

        public ITriggerEvaluator Create(string signature)
        {
            // The match is exact and ordinal, so a signature that differs in case or spacing falls
            // through to the default evaluator. A null signature throws here, because Equals is
            // called on it.
            bool isHashAlgorithmSig =
                    signature.Equals(
                        "System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create(System.String)",
                        StringComparison.Ordinal)
                 || signature.Equals(
                        "System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create()",
                        StringComparison.Ordinal);

            return isHashAlgorithmSig
                  ? _hashAlgorithmCreateTriggerEvaluator
                  : (ITriggerEvaluator)_defaultEvaluator;
        }
    }
}
