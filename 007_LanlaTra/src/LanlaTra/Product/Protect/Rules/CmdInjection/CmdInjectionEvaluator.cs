/*
 * A signature evaluator for the command-injection rule that hands every constructor argument
 * straight to its base class and overrides the exploit-character precheck to accept every value,
 * so that check never screens input out.
 */
using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    public class CmdInjectionEvaluator : SignatureEvaluator
    {
        public CmdInjectionEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory) : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
        }
        
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            return true;
        }
    }
}
