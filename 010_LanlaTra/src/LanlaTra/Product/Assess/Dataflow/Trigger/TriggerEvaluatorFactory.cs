/*
 * Chooses the ITriggerEvaluator for a trigger rule by the rule's name. Six names are handed to
 * their own factories. Every other name gets the one DefaultTriggerEvaluator given to the
 * constructor. Whatever a per-rule factory returns, including null, goes back to the caller
 * unchanged. TriggerActionFactory turns a null result into a no-op action.
 */
using LanlaTra.Assess.DataFlow.Trigger.CryptoBadCiphers;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Trigger.CryptoBadCiphers;
using LanlaTra.Product.Assess.Dataflow.Trigger.CryptoBadMac;
using LanlaTra.Product.Assess.Dataflow.Trigger.LogInjection;
using LanlaTra.Product.Assess.Dataflow.Trigger.Ssrf;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe;

namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
    public class TriggerEvaluatorFactory : ITriggerEvaluatorFactory
    {
        /// <summary>
        /// The same instance is handed out for every rule whose name is not matched below, so any
        /// state it holds is shared by all of those rules.
        /// </summary>
        private readonly ITriggerEvaluator _defaultEvaluator;

        private readonly IXxeEvaluatorFactory _xxeEvaluatorFactory;
        private readonly IUntrustedDeserializationEvaluatorFactory _untrustedDeserializationEvaluatorFactory;
        private readonly ISsrfEvaluatorFactory _ssrfTriggerFactory;
        private readonly ICryptoBadMacEvaluatorFactory _cryptoBadMacEvaluatorFactory;
        private readonly ICryptoBadCiphersEvaluatorFactory _badCiphersEvaluatorFactory;
        private readonly ILogInjectionEvaluatorFactory _logInjectionEvaluatorFactory;

        /// <summary>
        /// The default is asked for as the concrete DefaultTriggerEvaluator type but is stored
        /// behind the interface.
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

        /// <summary>
        /// Names are matched exactly and case-sensitively. For example, "XXE" or "Ssrf" would get
        /// the default evaluator.
        /// </summary>
        public ITriggerEvaluator Create(TriggerRule rule)
        {
            switch (rule.Name)
            {
                case "xxe":
                    // The xxe, untrusted-deserialization and ssrf factories receive the whole
                    // rule.
                    return _xxeEvaluatorFactory.Create(rule);
                case "untrusted-deserialization":
                    return _untrustedDeserializationEvaluatorFactory.Create(rule);
                case "ssrf":
                    return _ssrfTriggerFactory.Create(rule);
                case "crypto-bad-mac":
                    // The crypto and log-injection factories receive only the method signature, so
                    // their choice can depend only on which method was hooked.
                    return _cryptoBadMacEvaluatorFactory.Create(rule.MethodSignature);
                case "crypto-bad-ciphers":
                    return _badCiphersEvaluatorFactory.Create(rule.MethodSignature);
                case "log-injection":
                    return _logInjectionEvaluatorFactory.Create(rule.MethodSignature);
                default:
                    return _defaultEvaluator;
            }
        }
    }
}
