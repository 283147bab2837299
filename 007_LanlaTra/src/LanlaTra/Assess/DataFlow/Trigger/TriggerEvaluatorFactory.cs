/*
 * Picks the evaluator that decides whether a trigger rule's call is reported, chosen by the rule
 * name. Six names go to dedicated sub-factories, and every other name gets one shared default
 * evaluator instance.
 */
namespace LanlaTra.Assess.DataFlow.Trigger
{
    using CryptoBadCiphers;
    using CryptoBadMac;
    using global::LanlaTra.Assess.DataFlow.Trigger.LogInjection;
    using global::LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization;
    using global::LanlaTra.Policy.Dataflow;
    using global::LanlaTra.Assess.DataFlow.Trigger.Ssrf;
    using global::LanlaTra.Assess.DataFlow.Trigger.Xxe;


    public class TriggerEvaluatorFactory : ITriggerEvaluatorFactory
    {
        /// <summary>
        /// Injected once and returned for every rule without a dedicated factory, so all such rules
        /// share this single instance.
        /// </summary>
        private readonly ITriggerEvaluator _defaultEvaluator;
        private readonly IXxeEvaluatorFactory _xxeEvaluatorFactory;
        private readonly IUntrustedDeserializationEvaluatorFactory _untrustedDeserializationEvaluatorFactory;
        private readonly ISsrfEvaluatorFactory _ssrfTriggerFactory;
        private readonly ICryptoBadMacEvaluatorFactory _cryptoBadMacEvaluatorFactory;
        private readonly ICryptoBadCiphersEvaluatorFactory _badCiphersEvaluatorFactory;
        private readonly ILogInjectionEvaluatorFactory _logInjectionEvaluatorFactory;

        /// <summary>
        /// The default evaluator is taken as the concrete DefaultTriggerEvaluator, so the field
        /// receives that implementation specifically.
        /// </summary>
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
        /// Matching is exact and case-sensitive, and a null name matches no case and falls to the
        /// default evaluator. Whatever a sub-factory returns, null included, is passed straight
        /// back; TriggerActionFactory turns a null evaluator into a no-op action.
        /// </summary>
        public ITriggerEvaluator Create(TriggerRule rule)
        {
            switch (rule.Name)
            {
                case "xxe":
                    // The xxe, untrusted-deserialization and ssrf factories get the whole rule,
                    // while the crypto and log-injection factories below get only its method
                    // signature.
                    return _xxeEvaluatorFactory.Create(rule);
                case "untrusted-deserialization":
                    return _untrustedDeserializationEvaluatorFactory.Create(rule);
                case "ssrf":
                    return _ssrfTriggerFactory.Create(rule);
                case "crypto-bad-mac":
                    return _cryptoBadMacEvaluatorFactory.Create(rule.MethodSignature);
                case "crypto-bad-ciphers":
                    return _badCiphersEvaluatorFactory.Create(rule.MethodSignature);
                case "log-injection":
                    return _logInjectionEvaluatorFactory.Create(rule.MethodSignature);
                default:
                    // Covers names with no case here, such as reflected-xss, stored-xss and
                    // cmd-injection.
                    return _defaultEvaluator;
            }
        }
    }
}
