/*
 * Chooses the trigger evaluator for a method signature: the two HashAlgorithm.Create overloads,
 * with and without a string argument, get the dedicated evaluator, and every other signature gets
 * the default one. Both evaluators are injected once and the same instances are returned on every
 * call.
 */
using System;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.CryptoBadMac
{
    public class CryptoBadMacEvaluatorFactory : ICryptoBadMacEvaluatorFactory
    {
        private readonly IHashAlgorithmCreateTriggerEvaluator _hashAlgorithmCreateTriggerEvaluator;
        private readonly DefaultTriggerEvaluator _defaultEvaluator;

        public CryptoBadMacEvaluatorFactory(
            IHashAlgorithmCreateTriggerEvaluator hashAlgorithmCreateTriggerEvaluator,
            DefaultTriggerEvaluator defaultEvaluator)
        {
            this._hashAlgorithmCreateTriggerEvaluator = hashAlgorithmCreateTriggerEvaluator;
            this._defaultEvaluator = defaultEvaluator;
        }

        public ITriggerEvaluator Create(string signature)
        {
            // The matching is exact and ordinal, so any difference in case or spacing falls
            // through to the default evaluator, and a null signature throws here.
            return signature.Equals("System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create(System.String)", StringComparison.Ordinal) || 
                   signature.Equals("System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create()", StringComparison.Ordinal) 
                       ? (ITriggerEvaluator)this._hashAlgorithmCreateTriggerEvaluator 
                       : (ITriggerEvaluator)this._defaultEvaluator;
        }
    }
}
