/*
 * Maps a rule's id to its signature evaluator subclass, passing along the rule's definite-attack
 * threshold, the configuration, the features evaluator and the regex factory.
 */
using DalteNo.Configurations;
using LanlaTra.Protect.Rules.Cmdinjection;
using LanlaTra.Protect.Rules.Pathtraversal;
using LanlaTra.Protect.Rules.SqlInjection;
using LanlaTra.Protect.Rules.UnsafeFileUpload;
using LanlaTra.Protect.Rules.Xss.Evaluator;

namespace LanlaTra.Protect.Rules.Evaluators
{
    public class SignatureEvaluatorFactory
    {
        /// <summary>
        /// The method is static and stateless: each call builds a new evaluator, so two calls for
        /// one rule give separate instances.
        /// </summary>
        public static SignatureEvaluator CreateForRule(
            IInputTracingProtectRule rule,
            IConfiguration configuration,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory)
        {
            // Ids are matched exactly and case-sensitively; any id not listed here, including a
            // different casing, yields null, meaning the rule gets no signature evaluator.
            switch (rule.Id)
            {
                case "sql-injection":
                    return new SqlInjectionEvaluator(rule.Id, rule.DefiniteAttackThreshold, configuration, featuresEvaluator, regexFactory);
                case "cmd-injection":
                    return new CmdInjectionEvaluator(rule.Id, rule.DefiniteAttackThreshold, configuration, featuresEvaluator, regexFactory);
                case "path-traversal":
                    return new PathTraversalEvaluator(rule.Id, rule.DefiniteAttackThreshold, configuration, featuresEvaluator, regexFactory);
                case "reflected-xss":
                    return new XssEvaluator(rule.Id, rule.DefiniteAttackThreshold, configuration, featuresEvaluator, regexFactory);
                case "unsafe-file-upload":
                    return new UnsafeFileUploadEvaluator(rule.Id, rule.DefiniteAttackThreshold, configuration, featuresEvaluator, regexFactory);

                default: return null;
            }
        }
    }
}
