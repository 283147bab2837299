/*
 * Maps a protect rule's id to the signature evaluator for that attack type. It passes along the
 * rule's definite attack threshold together with the shared configuration, features evaluator and
 * regex factory. Each call builds a new evaluator, which has no patterns until Configure is called
 * on it.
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
#pragma warning disable SA1313 // Parameter names should begin with lower-case letter

        /// <summary>
        /// Creates a <see cref=" SignatureEvaluator"/> based on the type of rule.
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="configuration"></param>
        /// <param name="featuresEvaluator"></param>
        /// <param name="regexFactory"></param>
        /// <returns></returns>
        public static SignatureEvaluator CreateForRule(
            IInputTracingProtectRule rule,
            IConfiguration configuration,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory)
        {
            // The match is an exact, case-sensitive string comparison on rule.Id; each of the five
            // supported ids builds its own evaluator subclass.
            switch (rule.Id)
            {
                // Each case passes the same arguments in the same order; only the evaluator type
                // differs.
                case "sql-injection":
                    return new SqlInjectionEvaluator(
                        rule.Id,
                        rule.DefiniteAttackThreshold,
                        configuration,
                        featuresEvaluator,
                        regexFactory);
                case "cmd-injection":
                    return new CmdInjectionEvaluator(
                        rule.Id,
                        rule.DefiniteAttackThreshold,
                        configuration,
                        featuresEvaluator,
                        regexFactory);
                case "path-traversal":
                    return new PathTraversalEvaluator(
                        rule.Id,
                        rule.DefiniteAttackThreshold,
                        configuration,
                        featuresEvaluator,
                        regexFactory);
                case "reflected-xss":
                    return new XssEvaluator(
                        rule.Id,
                        rule.DefiniteAttackThreshold,
                        configuration,
                        featuresEvaluator,
                        regexFactory);
                case "unsafe-file-upload":
                    return new UnsafeFileUploadEvaluator(
                        rule.Id,
                        rule.DefiniteAttackThreshold,
                        configuration,
                        featuresEvaluator,
                        regexFactory);
            }

            // Any other rule id, including a differently cased one, yields null, so callers must
            // handle a rule with no signature evaluator.
            return null;
        }

#pragma warning restore SA1313 // Parameter names should begin with lower-case letter
    }
}
