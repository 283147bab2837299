/*
 * Adapts the shared signature evaluator to XSS by supplying its own set of required exploit
 * characters; the constructor only forwards its arguments to the base class.
 */
using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Product.Protect.Rules.Xss.Evaluator
{
    public class XssEvaluator : SignatureEvaluator
    {
        public XssEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
        }

        /// <summary>
        /// Scans left to right and returns true at the first of the nine listed characters; an
        /// empty string, or one with none of them such as "abc)", returns false.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            // http://sla.ckers.org/forum/read.php?2,44010
            // " ' ( ` : ; < = >

            for (var i = 0; i < value.Length; i++)
            {
                var ch = value[i];

                switch (ch)
                {
                    case '"':
                    case '\'':
                    case '(':
                    case '`':
                    case ':':
                    case ';':
                    case '<':
                    case '=':
                    case '>':
                        return true;
                }
            }

            return false;
        }
    }
}
