using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Uses a contextual parser to tokenize part the potential exploit and determine if it's actually an exploit
    /// </summary>
    public class SqlInjectionEvaluator : SignatureEvaluator
    {
        public SqlInjectionEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
        }

        /// <summary>
        /// Always true, so the signature check is never skipped because a value lacks particular
        /// characters.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            return true;
        }
    }
}
