/*
 * Adapts the base signature evaluator for path traversal by passing every constructor argument
 * straight to the base and overriding only the exploit-character check.
 */
using DalteNo.Configurations;
using LanlaTra.Protect.Rules.Configs;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Pathtraversal {
  public class PathTraversalEvaluator : SignatureEvaluator {
    public PathTraversalEvaluator(string ruleId, int attackThreshold,
      IConfiguration configure, IProtectFeaturesEvaluator featuresEvaluator,
      RegexFactory regexFactory)
      : base(ruleId, attackThreshold, configure, featuresEvaluator, regexFactory) {
    }

    /// <summary>
    /// Answers true for every value, including null or empty, so no input is ever reported as
    /// lacking exploit characters.
    /// </summary>
    protected override bool ContainsRequiredExploitCharacters(string value) {
      return true;
    }
  }
}
