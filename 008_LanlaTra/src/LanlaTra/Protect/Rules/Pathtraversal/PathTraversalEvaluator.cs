using DalteNo.Configurations;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Pathtraversal
{
    /// <summary>
    /// Evaluates inputs for path traversal rules
    /// </summary>
    public class PathTraversalEvaluator : SignatureEvaluator
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PathTraversalEvaluator(string ruleId, int attackThreshold, IConfiguration configure, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory) 
            : base(ruleId, attackThreshold, configure, featuresEvaluator, regexFactory)
        {
        }

        /// <inheritdoc />
        protected override bool ContainsRequiredExploitCharacters(string value) => true;
    }
}
