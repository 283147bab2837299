/*
 * Adapts the signature-based evaluator for command injection, passing all settings unchanged to
 * its base and making the exploit-character check pass for every value.
 */
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    public class CmdInjectionEvaluator : SignatureEvaluator
    {
        public CmdInjectionEvaluator(
            string ruleId,
            int attackThreshold,
            DalteNo.Configurations.IConfiguration configuration,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
        }
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            // Returns true for any input, empty included, so this check never rules a value out.
            return true;
        }
    }
}
