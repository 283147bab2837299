namespace LanlaTra.Protect.Rules.SqlInjection
{
    #region Using Directives

    using System.Text.RegularExpressions;

    #endregion

    /// <summary>
    /// Finds positions of occurrences within SQL payload
    /// where else-drop statements are present.
    /// </summary>
    public class IfElseDropSearcher : CustomSearcher
    {
        #region |  Fields  |
        /// <summary>
        /// Holds a regular expression the payload will be validated against.
        /// </summary>
        private static readonly Regex _ifElseDropRegex = new(@"else(?:\s*)(?:\/\*.*\*\/)?(?:\s*)drop(?:\s*)(?:\/\*.*\*\/)?(?:\s*)(function|table|sequence|index|database)", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
        #endregion

        #region |  Constructors  |

        /// <summary>
        /// Send the rule id as this object needs knowledge of it.
        /// </summary>
        public IfElseDropSearcher() : base("SQLI-IFB-1")
        {
        }
        #endregion


        #region |  Public Methods  |

        /// <inheritdoc />
        public override int ImpactOf(string value, System.Threading.CancellationToken cancellationToken)
        {
            if (_ifElseDropRegex.IsMatch(value))
            {
                return 2;
            }

            return IMPACT_NO_IMPACT;
        }
        #endregion
    }
}
