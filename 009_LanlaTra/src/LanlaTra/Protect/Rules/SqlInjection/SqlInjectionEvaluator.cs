/*
 * Specialises the signature evaluator for the SQL injection rule, passing its settings unchanged
 * to the base.
 */
using DalteNo.Configurations;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class SqlInjectionEvaluator : SignatureEvaluator
    {
        public SqlInjectionEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
        }

        /// <summary>
        /// Every value passes this check whatever its content, including an empty string.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            return true;
        }
    }
}
