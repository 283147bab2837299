/*
 * Decides whether a value needs the unsafe file upload signature check by scanning it for a few
 * trigger characters. All other evaluation is left to SignatureEvaluator, which receives the
 * constructor arguments unchanged.
 */
namespace LanlaTra.Protect.Rules.UnsafeFileUpload
{
    using System.Web;

    using LanlaTra.Protect.Rules.Evaluators;
    using Telrario.Helpers;

    using DalteNo.Configurations;

    using Assessment.IO.Protect.Sinks;

    /// <summary>
    /// Signature evaluator for unsafe file upload attacks
    /// </summary>
    public class UnsafeFileUploadEvaluator : SignatureEvaluator
    {
		public UnsafeFileUploadEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory) : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
        }

        /// <summary>
        /// Returns true at the first NUL, '.', ';' or the further character literal in the switch.
        /// An empty string, or one with none of these, returns false. For "a.php" the scan stops at
        /// index 1.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];

                if (c == '\0')
                {
                    return true;
                }

                if (c > '.')
                {
                    switch (c)
                    {
                        case ';':
                            return true;
                        case '�':
                            return true;
                    }

                    continue;
                }

                if (c == '.')
                {
                    return true;
                }
            }

            return false;
        }
    }
}
