// Helper class to centralize our SigEvaluator factory
// method, which builds the SigEvaluator subclasses
// due to the need for creation in a few places.
//
// This means we can easily change the derived class
// in one place.

using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.CmdInjection;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Product.Protect.Rules.SqlInjection;
using LanlaTra.Product.Protect.Rules.UnsafeFileUpload;
using LanlaTra.Product.Protect.Rules.Xss.Evaluator;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    public class SignatureEvaluatorFactory
    {
        /// <summary>
        /// The rule ids must match these literals exactly; any other id, including the
        /// deserialization rule, returns null, so callers must check for it.
        /// </summary>
        public static SignatureEvaluator CreateForRule(IInputTracingProtectRule rule, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            switch (rule.Id)
            {
                case "sql-injection":
                    // Every branch passes rule.DefiniteAttackThreshold as the attackThreshold the
                    // subclass hands to its evaluators.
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
