/*
 * Forwards every constructor argument unchanged to the signature evaluator base and overrides its
 * exploit-character check to accept any value.
 */
using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Product.Protect.Rules.Pathtraversal {
    public class PathTraversalEvaluator : SignatureEvaluator {
        
        public PathTraversalEvaluator(string ruleId, int attackThreshold, IConfiguration configure, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
            :base(ruleId, attackThreshold, configure, featuresEvaluator, regexFactory) { }
        
        protected override bool ContainsRequiredExploitCharacters(string value) {
            // Returns true for any string, null or empty included, without inspecting it.
            return true;
        }
    }
}
