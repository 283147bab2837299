/*
 * Picks the trigger evaluator for a method signature. The two `HashAlgorithm.Create` overloads,
 * with a string name or with no arguments, get the injected hash-algorithm-create evaluator, and
 * every other signature gets the shared default evaluator.
 */
using System;

namespace LanlaTra.Assess.DataFlow.Trigger.CryptoBadMac
{
    public class CryptoBadMacEvaluatorFactory : ICryptoBadMacEvaluatorFactory
    {
        private readonly IHashAlgorithmCreateTriggerEvaluator _hashAlgorithmCreateTriggerEvaluator;
        private readonly DefaultTriggerEvaluator              _defaultEvaluator;

        public CryptoBadMacEvaluatorFactory(
            IHashAlgorithmCreateTriggerEvaluator hashAlgorithmCreateTriggerEvaluator,
            DefaultTriggerEvaluator              defaultEvaluator) {
            _hashAlgorithmCreateTriggerEvaluator = hashAlgorithmCreateTriggerEvaluator;
            _defaultEvaluator                    = defaultEvaluator;
        }

        public ITriggerEvaluator Create(string signature) {
                // The match is ordinal and exact, so a signature that differs in case or spacing
                // gets the default evaluator. A null signature throws before either evaluator is
                // chosen.
                return signature.Equals("System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create(System.String)", StringComparison.Ordinal) ||
                       signature.Equals("System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create()", StringComparison.Ordinal)
                ? (ITriggerEvaluator)_hashAlgorithmCreateTriggerEvaluator
                : _defaultEvaluator;
        }
    }
}
