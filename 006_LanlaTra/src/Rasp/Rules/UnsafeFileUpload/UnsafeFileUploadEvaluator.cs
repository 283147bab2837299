/*
 * Signature evaluator registered under UnsafeFileUploadRaspRule.RuleId. Its pre-check passes only
 * values containing a dot, a NUL, a semicolon or U+FFFD. It supplies no custom searchers.
 */
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;

namespace LanlaTra.Rasp.Rules.UnsafeFileUpload
{
    public class UnsafeFileUploadEvaluator : SignatureEvaluator
    {
        /// <summary>
        /// (char)0 is the NUL character and (char)0xfffd is the Unicode replacement character.
        /// </summary>
        private static readonly char[] EXPLOIT_CHARACTERS = new char[] { '.', (char)0, ';', (char)0xfffd };

        public UnsafeFileUploadEvaluator(int threshold) : base(threshold)
        {
            Init(UnsafeFileUploadRaspRule.RuleId);
        }

        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            return StringUtil.ContainsAnyChar(value, EXPLOIT_CHARACTERS);
        }

        protected override string ThresholdDisabledProperty
        {
            get { return "agent.dotnet.secret.defend_unsafefileupload_disablethreshold"; }
        }

        protected override List<CustomSearcher> BuildCustomSearchers()
        {
            return null;
        }
    }
}
