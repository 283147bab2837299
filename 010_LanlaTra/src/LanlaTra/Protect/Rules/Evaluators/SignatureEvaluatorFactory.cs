/*
 * Maps an input-tracing rule's Id to the SignatureEvaluator subclass built for it. Each subclass
 * gets the rule's Id and DefiniteAttackThreshold, plus the shared configuration, features
 * evaluator and regex factory. An unrecognized Id produces null, so callers must handle rules that
 * have no signature evaluator.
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
        /// <remarks>
        /// Generic evaluator factory so we can treat all evaluators as SignatureEvaluator<see cref="SignatureEvaluator"/>
        /// </remarks>
        public static SignatureEvaluator CreateForRule(IInputTracingProtectRule rule, IConfiguration configuration,  IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            var id = rule.Id;
            // Matching is exact and case-sensitive, so an Id such as "SQL-Injection" falls through
            // to the default case.
            switch (id)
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
                
                // Any Id other than the five above, including a null Id, returns null.
                default:
                    return null;
            }
        }
    }
}
