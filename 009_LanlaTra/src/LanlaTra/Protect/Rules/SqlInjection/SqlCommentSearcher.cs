namespace LanlaTra.Protect.Rules.SqlInjection
{
    #region Using Directives

    using System.Text.RegularExpressions;

    #endregion

    /// <summary>
    /// Finds positions of occurrences within SQL payload
    /// where SQL comments are present.
    /// </summary>
    public class SqlCommentSearcher : CustomSearcher
    {
        #region |  Fields  |

        /// <summary>
        /// Rule Id for reporting.
        /// </summary>
        private const string KEYWORD_CODE = "CS-HCS-1";

        /// <summary>
        /// Holds a regular expression the payload will be validated against.
        /// </summary>
        private static readonly Regex _regexHash = new(@"(?:\""\s*#)", RegexOptions.Compiled);

        /// <summary>
        /// Holds a regular expression the payload will be validated against.
        /// </summary>
        private static readonly Regex _regexDoubleDash = new(@"(?:\""\s*--)", RegexOptions.Compiled);

        /// <summary>
        /// Holds a regular expression the payload will be validated against.
        /// .Net Format color after a #
        /// </summary>
        private static readonly Regex _dotNetColorRegEx = new(@"\G\""#[a-fA-F0-9]{3,6}\""", RegexOptions.Compiled);

        #endregion

        #region |  Constructors  |

        /// <summary>
        /// Send the rule id as this object needs knowledge of it.
        /// </summary>
        public SqlCommentSearcher() : base(KEYWORD_CODE)
        {
        }
        #endregion


        #region |  Public Methods  |

        /// <inheritdoc />
        public override int ImpactOf(string value, System.Threading.CancellationToken cancellationToken)
        {
            // A double quote followed by -- returns 2 before any color check is made. Whitespace,
            // including newlines, may sit between the quote and the dashes.
            if (_regexDoubleDash.IsMatch(value))
            {
                return 2;
            }

            var matches = _regexHash.Matches(value);
            // The first quote-hash match that is not a .NET color returns 2. A value passes only
            // when every such match is a color.
            foreach (Match match in matches)
            {
                if (IsDotNetColor(value, match.Index))
                {
                    continue;
                }

                return 2;
            }

            return IMPACT_NO_IMPACT;
        }

        #endregion

        #region	|	Internal Methods	|

        /// <summary>
        /// Check if input string is following the .NET color format.
        /// </summary>
        /// <param name="input">Input string.</param>
        /// <param name="position">Hash index position.</param>
        /// <returns>True when is a .NET color regEx match else false.</returns>
        internal virtual bool IsDotNetColor(string input, int position)
        {
            // The color pattern needs the quote, hash and three to six hex digits with no
            // whitespace, closed by a quote, as in "#FF0000".
            return _dotNetColorRegEx.IsMatch(input, position);
        }

        #endregion
    }
}
