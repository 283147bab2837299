using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Product.Protect.Api.Features;
using LanlaTra.Product.Protect.Rules.Evaluators;
using NLog;

namespace LanlaTra.Product.Protect.Rules.Pathtraversal
{
    /// <summary>
    /// Signature evaluator for path traversal that skips the usual pre-check for exploit
    /// characters, so every value goes on to signature matching.
    /// </summary>
    public class PathTraversalEvaluator : SignatureEvaluator
    {

        /// <summary>
        /// General constructor that should be used when wanting to use the default RegexFactory.
        /// </summary>
        /// <param name="ruleId">Rule that this evaluator belongs to</param>
        /// <param name="attackThreshold">Minimum threshold required for an attack to be determined blocked</param>
        /// <param name="configure">Configuration to be used when evaluating</param>
        /// <param name="featuresEvaluator">Reference to the FeaturesEvaluator</param>
        public PathTraversalEvaluator(string ruleId, int attackThreshold, IConfiguration configure, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configure, featuresEvaluator, regexFactory)
        {
        }

        // Need to pick up full paths in Windows.
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            // Always true so that values such as full Windows paths, which may lack the characters
            // the base check looks for, are still evaluated.
            return true;
        }
    }
}
