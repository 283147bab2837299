/*
 * Picks the ITriggerEvaluator for a trigger rule by its name. Six names are routed to their own
 * factories: three receive the whole rule and three receive only its method signature. Any other
 * name, including null, gets the one shared DefaultTriggerEvaluator. Sub-factory results are
 * returned unchanged, so a null from one reaches the caller; TriggerActionFactory, which works
 * through ITriggerEvaluatorFactory, turns a null evaluator into a DoNothingAction.
 */
namespace LanlaTra.Assess.DataFlow.Trigger
{
    using LanlaTra.Assess.DataFlow.Trigger.CryptoBadCiphers;
    using LanlaTra.Assess.DataFlow.Trigger.CryptoBadMac;
    using LanlaTra.Assess.DataFlow.Trigger.LogInjection;
    using LanlaTra.Assess.DataFlow.Trigger.Ssrf;
    using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization;
    using LanlaTra.Assess.DataFlow.Trigger.Xxe;
    using LanlaTra.Policy.Dataflow;

    /// <summary>
    /// When executing a particular trigger,
    /// returns the appropriate evaluator.
    ///
    /// Any custom match criteria should be evaluated
    /// *before* the rule is evaluated here.
    /// </summary>
    public class TriggerEvaluatorFactory : ITriggerEvaluatorFactory
    {
        /// <summary>
        /// Kept as a single instance and returned for every unmatched rule name, so one evaluator
        /// object is shared by all of those rules.
        /// </summary>
        private readonly ITriggerEvaluator _defaultEvaluator;
        private readonly IXxeEvaluatorFactory _xxeEvaluatorFactory;
        private readonly IUntrustedDeserializationEvaluatorFactory _untrustedDeserializationEvaluatorFactory;
        private readonly ISsrfEvaluatorFactory _ssrfTriggerFactory;
        private readonly ICryptoBadMacEvaluatorFactory _cryptoBadMacEvaluatorFactory;
        private readonly ICryptoBadCiphersEvaluatorFactory _badCiphersEvaluatorFactory;
        private readonly ILogInjectionEvaluatorFactory _logInjectionEvaluatorFactory;

        /// <summary>
        /// The default evaluator is requested as the concrete DefaultTriggerEvaluator and then held
        /// only through the ITriggerEvaluator interface.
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
        /// Retrieves the evaluator corresponding to this rule
        /// </summary>
        public ITriggerEvaluator Create(TriggerRule rule)
        {
            // Names match exactly and case-sensitively, as a C# string switch does. "XXE" would
            // get the default evaluator, and a null name also falls to the default case.
            var name = rule.Name;

            // the default is the default evaluator
            switch (name)
            {
                case "xxe":
                    return _xxeEvaluatorFactory.Create(rule);
                case "untrusted-deserialization":
                    return _untrustedDeserializationEvaluatorFactory.Create(rule);
                case "ssrf":
                    return _ssrfTriggerFactory.Create(rule);
                case "crypto-bad-mac":
                    // Bad-MAC, bad-cipher and log-injection evaluators are chosen from the method
                    // signature alone; no other field of the rule reaches these factories.
                    return _cryptoBadMacEvaluatorFactory.Create(rule.MethodSignature);
                case "crypto-bad-ciphers":
                    return _badCiphersEvaluatorFactory.Create(rule.MethodSignature);
                case "log-injection":
                    return _logInjectionEvaluatorFactory.Create(rule.MethodSignature);
                default:
                    // For example, "reflected-xss", or "cmd-injection" when its own action factory
                    // returned null, is evaluated here by the default evaluator.
                    return _defaultEvaluator;
            }
        }
    }
}
