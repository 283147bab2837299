/*
 * Signature evaluator for path traversal input. It passes its rule id, threshold, configuration,
 * features evaluator and regex factory to SignatureEvaluator unchanged and overrides only the
 * exploit-character precheck, which it answers with true for every value, including empty ones.
 */
namespace LanlaTra.Protect.Rules.Pathtraversal
{
    using DalteNo.Configurations;
    using Evaluators;

    public class PathTraversalEvaluator : SignatureEvaluator
    {
        public PathTraversalEvaluator(string ruleId, int attackThreshold, IConfiguration configure, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory) 
            : base(ruleId, attackThreshold, configure, featuresEvaluator, regexFactory)
        {}

        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            return true; // Not all path traversal input have suspicious characters
        }
    }
}
