/*
 * Signature evaluator for the command-injection rule that hands every constructor argument to its
 * base and reports each value as having the characters it requires.
 */
using DalteNo.Configurations;

namespace LanlaTra.Product.Protect.Rules.CmdInjection {
	public class CmdInjectionEvaluator : Evaluators.SignatureEvaluator {
		public CmdInjectionEvaluator(string ruleId,
			int attackThreshold,
			IConfiguration configuration,
			IProtectFeaturesEvaluator featuresEvaluator,
			Evaluators.RegexFactory regexFactory) : base(ruleId,
			attackThreshold,
			configuration,
			featuresEvaluator,
			regexFactory) {
		}

		protected override bool ContainsRequiredExploitCharacters(string value) {
			return true;
		}
	}
}
