namespace LanlaTra.Protect.Rules.SqlInjection
{
    #region Using Directives

    using System.Text.RegularExpressions;

    #endregion

    /// <summary>
    /// Finds positions of occurrences within SQL payload
    /// where time function statements are present.
    /// </summary>
    public class TimeFunctionSearcher : CustomSearcher
    {
        #region |  Fields  |

        /// <summary>
        /// Holds a regular expression the payload will be validated against.
        /// </summary>
        private static readonly Regex _waitForRegex = new(@"waitfor(?:\s*)(?:\/\*.*\*\/)?(?:\s*)delay(?:\s*)(?:\/\*.*\*\/)?(?:\s*)", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

        /// <summary>
        /// Any sysdatetime call with parentheses counts, e.g. "sysdatetime()". The greedy .* can
        /// span from the first opening to the last closing parenthesis.
        /// </summary>
        private static readonly Regex _sysdatetimeWaitFor = new(@"sysdatetime(?:\s*)(?:\/\*.*\*\/)?(?:\s*)\(.*\)", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

        #endregion

        #region |  Constructors  |

        /// <summary>
        /// Send the rule id as this object needs knowledge of it.
        /// </summary>
        public TimeFunctionSearcher() : base("CS-WAITFOR-1")
        {
        }
        #endregion


        #region |  Public Methods  |

        /// <inheritdoc />
        public override int ImpactOf(string value, System.Threading.CancellationToken cancellationToken)
        {
            // Everything after "delay" is optional, so "waitfordelay" alone is a full match.
            // Sysdatetime is checked only afterwards and yields just a correlated result.
            var waitFor = _waitForRegex.IsMatch(value);
            if (waitFor)
            {
                return IMPACT_RULE_MATCHED;
            }

            if (_sysdatetimeWaitFor.IsMatch(value))
            {
                return IMPACT_RULE_CORRELATED;
            }
            return IMPACT_NO_IMPACT;
        }
        #endregion
    }
}
