/*
 * Picks the evaluator for a trigger's method signature. The two HashAlgorithm.Create overloads get
 * the hash-algorithm evaluator, and every other signature gets the default one. Both evaluators
 * are supplied once through the constructor, and the same instances are returned on every call.
 */
using System;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.CryptoBadMac
{
    public class CryptoBadMacEvaluatorFactory : ICryptoBadMacEvaluatorFactory
    {
        private readonly IHashAlgorithmCreateTriggerEvaluator _hashAlgorithmCreateTriggerEvaluator;
        private readonly DefaultTriggerEvaluator _defaultEvaluator;

        public CryptoBadMacEvaluatorFactory(IHashAlgorithmCreateTriggerEvaluator hashAlgorithmCreateTriggerEvaluator, DefaultTriggerEvaluator defaultEvaluator)
        {
            _hashAlgorithmCreateTriggerEvaluator = hashAlgorithmCreateTriggerEvaluator;
            _defaultEvaluator = defaultEvaluator;
        }

        public ITriggerEvaluator Create(string signature)
        {
            // The comparison is ordinal, so any difference in case or spacing falls through to the
            // default evaluator. A null signature throws here.
            if (signature.Equals("System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create(System.String)", StringComparison.Ordinal) ||
                signature.Equals("System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create()", StringComparison.Ordinal))
            {
                return _hashAlgorithmCreateTriggerEvaluator;
            }

            return _defaultEvaluator;
        }
    }
}
