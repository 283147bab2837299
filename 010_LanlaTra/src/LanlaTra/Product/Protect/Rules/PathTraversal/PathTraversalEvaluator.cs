using DalteNo.Configurations;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    /// <summary>
    /// Signature evaluator for path traversal that never filters values by exploit characters
    /// before matching.
    /// </summary>
    public class PathTraversalEvaluator : SignatureEvaluator
    {
        public PathTraversalEvaluator(
            string ruleId,
            int attackThreshold,
            IConfiguration configure,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory) : base(
                ruleId,
                attackThreshold,
                configure,
                featuresEvaluator,
                regexFactory)
        {
        }

        /// <summary>
        /// Returning true sends every value to the signature checks, so a path without telltale
        /// characters still gets matched; the extra cost is left to the poison and trusted-value
        /// levels.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            // not necessary here, for harmful input all paths are checked. only levels 
            // for poison and trusted value will reduce processing overhead
            return true;
        }        
    }
}
