/*
 * Supplies the character pre-check for the unsafe file upload signature rule.
 * ContainsRequiredExploitCharacters reports whether a value holds any of four marker characters,
 * and everything else comes from SignatureEvaluator.
 */
using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.Evaluators;
using NLog;

namespace LanlaTra.Product.Protect.Rules.UnsafeFileUpload
{
    public class UnsafeFileUploadEvaluator : SignatureEvaluator
    {
        public UnsafeFileUploadEvaluator(
            string ruleId,
            int attackThreshold,
            IConfiguration configuration,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory
        ) : base(
            ruleId,
            attackThreshold,
            configuration,
            featuresEvaluator,
            regexFactory)
        {
        }

        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            for (var index = 0; index < value.Length; index++)
            {
                var curChr = value[index];

                // Characters above '.' (letters, digits, '/') only need the switch, and anything
                // at or below '.' can only match '\0' or '.' in the check further down. For
                // example, in "a.php" the 'a' passes the switch and the '.' then returns true,
                // while "abc" returns false. Empty input returns false, and value is read without
                // a null check.
                if (curChr > '.')
                {
                    switch (curChr)
                    {
                        case ';':
                        case '�':
                            return true;

                        default:
                            continue;
                    }
                }

                if (curChr == '\0' || curChr == '.')
                {
                    return true;
                }
            }

            return false;
        }
    }
}
