/*
 * Adapts the shared signature evaluator for reflected XSS by supplying the pre-check that an input
 * holds at least one character an XSS payload needs.
 */
using DalteNo.Configurations;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator
{
    public class XssEvaluator : SignatureEvaluator
    {
        public XssEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
        }

        /// <summary>
        /// Returns true at the first ', ", (, :, ;, &lt;, =, &gt; or backtick, and false when none
        /// occurs, including for an empty string.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            // ' " ( : ; < = > `
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];

                // Characters up to the apostrophe, such as space, '!' or '&', are settled here:
                // only the double quote and the apostrophe count, and any other character moves
                // the loop on.
                if (c <= '\'')
                {
                    switch (c)
                    {
                        case '"':
                            return true;
                        case '\'':
                            return true;
                        default:
                            continue;
                    }
                }

                if (c == '(')
                {
                    return true;
                }

                switch (c)
                {
                    case ':':
                    case ';':
                    case '<':
                    case '=':
                    case '>':
                    case '`':
                        return true;
                    default:
                        continue;
                }
            }

            return false;
        }
    }
}
