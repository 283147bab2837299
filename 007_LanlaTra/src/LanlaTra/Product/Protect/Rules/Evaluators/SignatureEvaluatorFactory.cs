/*
 * Maps an input-tracing rule's id to the matching SignatureEvaluator subclass. It passes along the
 * rule's id and definite-attack threshold together with the shared configuration, features
 * evaluator and regex factory.
 */
namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    using CmdInjection;
    using Common.Configurations;
    using PathTraversal;
    using SqlInjection;
    using Xss.Evaluator;
    using UnsafeFileUpload;

    public class SignatureEvaluatorFactory
    {
        /// <summary>
        /// Matching is exact and case-sensitive on the id string, so "SQL-Injection" or any id
        /// outside the five cases returns null. Callers must check the result before use.
        /// </summary>
        public static SignatureEvaluator CreateForRule(
            IInputTracingProtectRule rule, 
            IConfiguration configuration,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory)
        {
            var ruleId = rule.Id;

            switch ( ruleId )
            {
                // Every case hands the same id, threshold and three shared dependencies to its
                // evaluator; only the concrete type differs.
                case "sql-injection":
                    return new SqlInjectionEvaluator(
                        rule.Id,
                        rule.DefiniteAttackThreshold,
                        configuration, 
                        featuresEvaluator,
                        regexFactory );
                case "cmd-injection":
                    return new CmdInjectionEvaluator(
                        rule.Id, 
                        rule.DefiniteAttackThreshold,
                        configuration,
                        featuresEvaluator,
                        regexFactory );
                case "path-traversal":
                    return new PathTraversalEvaluator(
                        rule.Id,
                        rule.DefiniteAttackThreshold,
                        configuration, 
                        featuresEvaluator,
                        regexFactory );
                case "reflected-xss":
                    return new XssEvaluator(
                        rule.Id,
                        rule.DefiniteAttackThreshold,
                        configuration,
                        featuresEvaluator,
                        regexFactory );

                case "unsafe-file-upload":
                    return new UnsafeFileUploadEvaluator(
                        rule.Id,
                        rule.DefiniteAttackThreshold,
                        configuration,
                        featuresEvaluator,
                        regexFactory );
            }

            return null;
        }
    }
}
