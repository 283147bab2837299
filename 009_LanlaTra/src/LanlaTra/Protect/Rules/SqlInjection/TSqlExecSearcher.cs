namespace LanlaTra.Protect.Rules.SqlInjection
{
    #region Using Directives

    using System.Text.RegularExpressions;

    #endregion

    /// <summary>
    /// Finds positions of occurrences within SQL payload
    /// where T-SQL exec statements are present.
    /// </summary>
    public class TSqlExecSearcher : CustomSearcher
    {
        #region |  Fields  |

        private const string KEYWORD_CODE = "CS-TSQL-1";

        /// <summary>
        /// Holds a regular expression the payload will be validated against.
        /// </summary>
        private static readonly Regex _execOARegex = new(@"exec(?:\s*)(?:\/\*.*\*\/)?(?:\s*)sp_OA[a-zA-Z]{4,}", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

        #endregion

        #region |  Constructors  |

        /// <summary>
        /// Send the rule id as this object needs knowledge of it.
        /// </summary>
        public TSqlExecSearcher() : base(KEYWORD_CODE)
        {
        }
        #endregion


        #region |  Public Methods  |

        /// <inheritdoc />
        public override int ImpactOf(string value, System.Threading.CancellationToken cancellationToken)
        {
            // Matches "exec", an optional comment, then "sp_OA" with at least four more letters,
            // in any case, as in "EXEC sp_OACreate". "sp_OAx" is too short. Only a correlated
            // result is ever returned.
            if (_execOARegex.IsMatch(value))
            {
                return IMPACT_RULE_CORRELATED;
            }

            return IMPACT_NO_IMPACT;
        }
        #endregion
    }
}
