/*
 * Picks the trigger evaluator for a data-flow rule by its name. The XXE, untrusted-deserialization
 * and SSRF factories receive the whole rule, while the bad-MAC, bad-cipher and log-injection
 * factories receive only its method signature, so their evaluators can differ only by signature.
 * Every other rule name gets one shared default evaluator instance.
 */
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Trigger.CryptoBadCiphers;
using LanlaTra.Product.Assess.DataFlow.Trigger.CryptoBadMac;
using LanlaTra.Product.Assess.DataFlow.Trigger.LogInjection;
using LanlaTra.Product.Assess.DataFlow.Trigger.Ssrf;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization;
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe;

namespace LanlaTra.Product.Assess.DataFlow.Trigger
{
    /// <summary>
    /// Factory for creating Trigger Evaluators.
    /// <br/>
    /// Will return an evaluator based on a specific <see cref="TriggerRule"/>.
    /// </summary>
    public class TriggerEvaluatorFactory : ITriggerEvaluatorFactory
    {
        /// <summary>
        /// Holds one sub-factory for each specialised rule plus the default evaluator, all supplied
        /// by the caller and none checked for null.
        /// </summary>
        public TriggerEvaluatorFactory(DefaultTriggerEvaluator defaultEvaluator,
                                       IXxeEvaluatorFactory xxeEvaluatorFactory,
                                       IUntrustedDeserializationEvaluatorFactory untrustedDeserializationEvaluatorFactory,
                                       ISsrfEvaluatorFactory ssrfTriggerFactory,
                                       ICryptoBadMacEvaluatorFactory cryptoBadMacEvaluatorFactory,
                                       ICryptoBadCiphersEvaluatorFactory badCiphersEvaluatorFactory,
                                       ILogInjectionEvaluatorFactory logInjectionEvaluatorFactory)
        {
            _defaultEvaluator = defaultEvaluator;
            _xxeEvaluatorFactory = xxeEvaluatorFactory;
            _untrustedDeserializationEvaluatorFactory = untrustedDeserializationEvaluatorFactory;
            _ssrfTriggerFactory = ssrfTriggerFactory;
            _cryptoBadMacEvaluatorFactory = cryptoBadMacEvaluatorFactory;
            _badCiphersEvaluatorFactory = badCiphersEvaluatorFactory;
            _logInjectionEvaluatorFactory = logInjectionEvaluatorFactory;
        }

        public ITriggerEvaluator Create(TriggerRule rule)
        {
            // A string switch compares ordinally and case-sensitively, and a null rule name
            // matches no case and ends at the default.
            switch (rule.Name)
            {
                case Build.RuleNames.Xxe:
                    return _xxeEvaluatorFactory.Create(rule);
                case Build.RuleNames.UntrustedDeserialization:
                    return _untrustedDeserializationEvaluatorFactory.Create(rule);
                case Build.RuleNames.Ssrf:
                    return _ssrfTriggerFactory.Create(rule);
                case Build.RuleNames.CryptoBadMac:
                    return _cryptoBadMacEvaluatorFactory.Create(rule.MethodSignature);
                // Matched by a string literal rather than a Build.RuleNames constant, so the rule
                // name must equal this text exactly.
                case "crypto-bad-ciphers":
                    return _badCiphersEvaluatorFactory.Create(rule.MethodSignature);
                case Build.RuleNames.LogInjection:
                    return _logInjectionEvaluatorFactory.Create(rule.MethodSignature);
                default:
                    // Unlisted names all reuse the single injected default evaluator, so one
                    // instance is shared by every such rule across all Create calls.
                    return _defaultEvaluator;
            }
        }

        /// <summary>
        /// Declared as the interface even though the constructor requires the concrete
        /// DefaultTriggerEvaluator.
        /// </summary>
        private readonly ITriggerEvaluator _defaultEvaluator;
        private readonly IXxeEvaluatorFactory _xxeEvaluatorFactory;
        private readonly IUntrustedDeserializationEvaluatorFactory _untrustedDeserializationEvaluatorFactory;
        private readonly ISsrfEvaluatorFactory _ssrfTriggerFactory;
        private readonly ICryptoBadMacEvaluatorFactory _cryptoBadMacEvaluatorFactory;
        private readonly ICryptoBadCiphersEvaluatorFactory _badCiphersEvaluatorFactory;
        private readonly ILogInjectionEvaluatorFactory _logInjectionEvaluatorFactory;
    }
}
