/*
 * Chooses the evaluator that a trigger rule uses, based on the rule's name. Six names go to
 * dedicated factories: "xxe", "untrusted-deserialization" and "ssrf" receive the whole rule, while
 * the two crypto factories and the log-injection factory receive only the method signature. Any
 * other name, including "stored-xss" and "cmd-injection", gets a single shared default evaluator.
 * A dedicated factory's result is returned unchanged, and TriggerActionFactory turns a null result
 * into its no-op action.
 */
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
		/// A single instance, injected as the concrete DefaultTriggerEvaluator, is returned for
		/// every rule whose name has no case below.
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

		public ITriggerEvaluator Create(TriggerRule rule)
		{
			// The match is exact and case-sensitive, so a name that differs only in case falls
			// through to the default evaluator.
			switch (rule.Name)
			{
			case "xxe":
				return _xxeEvaluatorFactory.Create(rule);

			case "untrusted-deserialization":
				return _untrustedDeserializationEvaluatorFactory.Create(rule);

			case "ssrf":
				return _ssrfTriggerFactory.Create(rule);

			case "crypto-bad-mac":
				// This factory and the two below see only the signature, so their choice cannot
				// depend on any other field of the rule.
				return _cryptoBadMacEvaluatorFactory.Create(rule.MethodSignature);

			case "crypto-bad-ciphers":
				return _badCiphersEvaluatorFactory.Create(rule.MethodSignature);

			case "log-injection":
				return _logInjectionEvaluatorFactory.Create(rule.MethodSignature);
			}

			// This fallback never returns null, unlike the dedicated factories, whose results are
			// passed on as they are.
			return _defaultEvaluator;
		}
	}
}
