/*
 * Signature evaluator for the unsafe-file-upload rule. It keeps the base class's scoring and
 * replaces only the required-character check, which passes when the value holds at least one
 * BadChars character.
 */
using DalteNo.Configurations;
using DalteNo.Utilities;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.UnsafeFileUpload
{
    public class UnsafeFileUploadEvaluator : SignatureEvaluator
    {
        /// <summary>
        /// The fixed set of characters the required-character check looks for; a value containing
        /// none of them fails that check.
        /// </summary>
        private static readonly char[] BadChars = new[] { '.', '\0', ';', '�' };

        public UnsafeFileUploadEvaluator(
            string ruleId, 
            int attackThreshold,  
            IConfiguration configuration,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory) 
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
        }

        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            return StringUtil.ContainsAnyChar(value, BadChars);
        }
    }
}
