/*
 * Provides a signature evaluator whose pre-check reports whether a string contains '.', NUL, ';'
 * or the fullwidth full stop U+FF0E; every constructor argument is passed unchanged to the base
 * class.
 */
using DalteNo.Configurations;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.UnsafeFileUpload
{
    /// <summary>
    /// Implementation of the <see cref="SignatureEvaluator"/> that checks for too many '../' path elements
    /// in one string, as well as unicode variations
    /// </summary>
    public class UnsafeFileUploadEvaluator : SignatureEvaluator
    {
        public UnsafeFileUploadEvaluator(string ruleId, int attackThreshold, IConfiguration configuration,
            IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory) : base(ruleId,
            attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
        }

        /// <summary>
        /// Returns true at the first '.', '\0', ';' or U+FF0E and false if none occurs, so an empty
        /// string gives false; for example "a/b" yields false and "a.b" true.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            for (var i = 0; i < value.Length; i++)
            {
                var currentCharacter = value[i];
                var secondFlag = false;
                switch (currentCharacter)
                {
                    case var _ when currentCharacter <= 0x2e:
                        // Other characters up to 0x2E set the flag, so the loop moves on without
                        // returning.
                        secondFlag = currentCharacter != '.' && currentCharacter != '\0';
                        break;
                    default:
                        if (currentCharacter != ';' && currentCharacter != '\uff0e')
                        {
                            continue;
                        }

                        break;
                }

                if (!secondFlag)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
