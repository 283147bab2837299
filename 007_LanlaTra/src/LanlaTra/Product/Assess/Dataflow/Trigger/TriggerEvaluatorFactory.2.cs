/*
 * Picks the ITriggerEvaluator that a trigger rule's composed action will use, chosen by the rule's
 * name. Six names are routed to dedicated factories. Every other name, such as reflected-xss, gets
 * the single shared default evaluator. TriggerActionFactory.CreateDefaultAction calls Create, and
 * when the result is null it builds no trigger action for that rule.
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

    public class TriggerEvaluatorFactory : ITriggerEvaluatorFactory
    {
        /// <summary>
        /// One instance, injected by concrete type, is returned for every unlisted rule name, so
        /// all such rules share it.
        /// </summary>
        private readonly ITriggerEvaluator _defaultEvaluator;
        private readonly IXxeEvaluatorFactory _xxeEvaluatorFactory;
        private readonly IUntrustedDeserializationEvaluatorFactory _untrustedDeserializationEvaluatorFactory;
        private readonly ISsrfEvaluatorFactory _ssrfTriggerFactory;
        private readonly ICryptoBadMacEvaluatorFactory _cryptoBadMacEvaluatorFactory;
        private readonly ICryptoBadCiphersEvaluatorFactory _badCiphersEvaluatorFactory;
        private readonly ILogInjectionEvaluatorFactory _logInjectionEvaluatorFactory;

        public TriggerEvaluatorFactory(
            DefaultTriggerEvaluator defaultEvaluator,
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
        /// Matching is on the exact, case-sensitive rule name; an unknown or misspelled name
        /// silently gets the default evaluator rather than failing.
        /// </summary>
        public ITriggerEvaluator Create(TriggerRule rule)
        {
            switch (rule.Name)
            {
                case "xxe":
                    return _xxeEvaluatorFactory.Create(rule);
                case "untrusted-deserialization":
                    return _untrustedDeserializationEvaluatorFactory.Create(rule);
                case "ssrf":
                    return _ssrfTriggerFactory.Create(rule);
                case "crypto-bad-mac":
                    // The crypto and log-injection factories receive only the method signature, so
                    // they choose by the hooked method alone; the xxe, deserialization and ssrf
                    // factories receive the whole rule. Whatever any of these factories returns,
                    // null included, is passed straight back to the caller.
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
