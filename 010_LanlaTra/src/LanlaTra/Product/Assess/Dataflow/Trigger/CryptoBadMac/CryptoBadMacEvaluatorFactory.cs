namespace LanlaTra.Product.Assess.Dataflow.Trigger.CryptoBadMac
{
    using System;

    using Instrumentation.Policy.Dataflow;

    /// <summary>
    /// Factory to produce the trigger evaluator to use for a given method signature
    /// when evaluating Crypto Bad MAC conditions.
    /// </summary>
    public class CryptoBadMacEvaluatorFactory : ICryptoBadMacEvaluatorFactory
    {
        /// <summary>
        /// Evaluator used for calls to <c>HashAlgorithm.Create</c>.
        /// </summary>
        private readonly IHashAlgorithmCreateTriggerEvaluator _hashAlgorithmCreateTriggerEvaluator;

        /// <summary>
        /// Evaluator used for all other signatures.
        /// </summary>
        private readonly DefaultTriggerEvaluator _defaultEvaluator;

        /// <inheritdoc />
        public CryptoBadMacEvaluatorFactory(IHashAlgorithmCreateTriggerEvaluator hashAlgorithmCreateTriggerEvaluator, DefaultTriggerEvaluator defaultEvaluator)
        {
            _hashAlgorithmCreateTriggerEvaluator = hashAlgorithmCreateTriggerEvaluator;
            _defaultEvaluator = defaultEvaluator;
        }

        /// <inheritdoc />
        /// <remarks>
        /// Signatures of the <c>HashAlgorithm.Create</c> overloads get the dedicated evaluator;
        /// otherwise we return the generic evaluator.
        /// </remarks>
        public ITriggerEvaluator Create(string signature)
        {
            // Ordinal comparison against the exact signature text; any difference in spacing or
            // namespace falls through to the default evaluator.
            if (signature.Equals("System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create(System.String)", StringComparison.Ordinal))
            {
                return _hashAlgorithmCreateTriggerEvaluator;
            }
            // The parameterless overload goes to the same dedicated evaluator as the string
            // overload.
            if (signature.Equals("System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create()", StringComparison.Ordinal))
            {
                return _hashAlgorithmCreateTriggerEvaluator;
            }

            // Every other signature, including other Create overloads not listed above, uses the
            // default evaluator.
            return _defaultEvaluator;
        }
    }
}
