/*
 * Path traversal signature evaluator whose exploit-character check returns true for every value
 * without reading it, so no value is screened out there. The constructor arguments pass unchanged
 * to SignatureEvaluator.
 */
using DalteNo.Configurations;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Protect.Rules;

namespace LanlaTra.Protect.Rules.Pathtraversal
{
    public class PathTraversalEvaluator : SignatureEvaluator
    {
        public PathTraversalEvaluator(string ruleId, int attackThreshold, IConfiguration configure, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configure, featuresEvaluator, regexFactory) { }

        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            return true;
        }
    }
}
