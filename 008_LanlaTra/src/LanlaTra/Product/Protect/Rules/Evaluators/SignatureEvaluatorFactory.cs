/*
 * Maps an input-tracing rule's Id to its signature evaluator. It passes the rule's
 * DefiniteAttackThreshold as the attack threshold, along with the shared configuration, features
 * evaluator and regex factory.
 */
using LanlaTra.Product.Protect.Rules.CmdInjection;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Product.Protect.Rules.SqlInjection;
using LanlaTra.Product.Protect.Rules.UnsafeFileUpload;
using LanlaTra.Product.Protect.Rules.Xss.Evaluator;
using DalteNo.Configurations;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    public class SignatureEvaluatorFactory
    {
        /// <summary>
        /// Each call constructs a new evaluator, which builds its own evaluator set and its own
        /// time-boxed collection subscribed to configuration changes.
        /// </summary>
        public static SignatureEvaluator CreateForRule(IInputTracingProtectRule rule, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            // Ids are matched as exact, case-sensitive strings. An unrecognised Id returns null,
            // so callers have to handle rules that have no signature evaluator.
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
                default:
                    return null;
            }
        }
    }
}
