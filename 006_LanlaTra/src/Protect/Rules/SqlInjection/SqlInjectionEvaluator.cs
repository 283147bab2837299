/*
 * Signature evaluator for the SQL injection rule. It keeps all of its base class's scoring and
 * overrides a single hook to return true for every value, so the exploit-character requirement
 * never filters out an input for this rule.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class SqlInjectionEvaluator : SignatureEvaluator
    {
        public SqlInjectionEvaluator(string ruleId, int attackThreshold, 
            IConfiguration configuration, 
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
        }

        /// <summary>
        /// Override it to ignore exploit characters for SQLi
        /// </summary>
        /// <param name="value"></param>
        protected override bool ContainsRequiredExploitCharacters(string value) => true;
    }
}
