/*
 * Supplies the unsafe file upload rule's own answer to SignatureEvaluator's question of which
 * characters a value must contain. Construction and the rest of the evaluation are inherited
 * unchanged.
 */
using DalteNo;
using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.Evaluators;
using Telrario.Shims;
using static LanlaTra.Product.Protect.Rules.Evaluators.RegexHelper;

namespace LanlaTra.Product.Protect.Rules.UnsafeFileUpload
{
    public class UnsafeFileUploadEvaluator : SignatureEvaluator
    {
        public UnsafeFileUploadEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        { }

        /// <summary>
        /// Scans left to right and returns true at the first NUL, semicolon,
        /// ScriptBreakChars.SemicolonVariant or dot; an empty string returns false.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            for (var index = 0; index < value.Length; index++)
            {
                var c = value[index];
                switch (c)
                {
                    case '\0':
                    case ';':
                    case ScriptBreakChars.SemicolonVariant:
                    case '.':
                        return true;
                }
            }

            return false;
        }
    }
}
