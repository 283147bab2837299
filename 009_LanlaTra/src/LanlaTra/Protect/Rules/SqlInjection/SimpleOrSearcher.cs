namespace LanlaTra.Protect.Rules.SqlInjection
{
    #region Using Directives

    using System;
    using System.Text.RegularExpressions;

    #endregion

    /// <summary>
    /// Finds positions of occurrences within SQL payload
    /// where simple OR statements are present.
    /// </summary>
    public class SimpleOrSearcher : CustomSearcher
    {
        #region |  Fields  |

        /// <summary>
        /// Holds a list of symbols to be searched.
        /// </summary>
        private static readonly string[] _symbolsToSearch = { "<", ">", "!=", ">=", "<=", "=", "<>" };

        /// <summary>
        /// Holds a list of end-line text to be searched.
        /// </summary>
        private static readonly string[] _endLinesToSearch = { "#", "--", "/*" };

        /// <summary>
        /// Holds the quoter regEx string group for ' " ` and ‘.
        /// </summary>
        private const string _quoter = "('|\"|`|‘)";

        /// <summary>
        /// Holds the maximum space char position for an or operator.
        /// </summary>
        private const int MAXIMUN_OR_SPACE_POSITION = 10;

        /// <summary>
        /// Holds a regular expression the payload will be validated against.
        /// </summary>
        private static readonly Regex _ORregex = new(@"\s+or\s+", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

        /// <summary>
        /// Holds a regular expression the payload will be validated against.
        /// </summary>
        private static readonly Regex _queoterTextSymbols = new($"\\s*{_quoter}[a-zA-Z0-9]+{_quoter}\\s*({string.Join("|", _symbolsToSearch)})\\s*{_quoter}[a-zA-Z0-9]+", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

        /// <summary>
        /// Holds a regular expression the payload will be validated against.
        /// </summary>
        private static readonly Regex _textSymbols = new($"\\s*[a-zA-Z0-9]+\\s*({string.Join("|", _symbolsToSearch)})\\s*[a-zA-Z0-9]+", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

        /// <summary>
        /// Holds a regular expression the payload will be validated against.
        /// </summary>
        private static readonly Regex _queotersToTextEnding = new($"{_quoter}\\s*or\\s*{_quoter}.*{_quoter}" + @"\s*(" + string.Join("|", _symbolsToSearch) + $")\\s*{_quoter}", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
        #endregion

        #region |  Constructors  |

        /// <summary>
        /// Send the rule id as this object needs knowledge of it.
        /// </summary>
        public SimpleOrSearcher() : base("TRUING_STRING_INJ")
        {
        }
        #endregion


        #region |  Public Methods  |

        /// <inheritdoc />
        public override int ImpactOf(string value, System.Threading.CancellationToken cancellationToken)
        {
            bool symbolFound = false;
            // Only ORs with whitespace on both sides are found here, so "'or'1'='1" is left to the
            // quote-bounded pass below.
            var fullMatch = _ORregex.Matches(value);
            foreach (Match m in fullMatch)
            {
                // The first OR with a nearby comparison followed by a comment marker ends the scan
                // as a full match.
                if (ValidateOrSameLine(value, m, out bool isValidSymbol))
                {
                    return IMPACT_RULE_MATCHED;
                }

                // A nearby comparison without a comment marker is only remembered, to give a
                // correlated result later.
                if (isValidSymbol)
                {
                    symbolFound = true;
                }
            }

            // The quote-bounded pattern runs only when no whitespace-delimited OR had a nearby
            // comparison.
            if (!symbolFound)
            {
                var queotersTextSymbols = _queotersToTextEnding.Matches(value);
                foreach (Match m in queotersTextSymbols)
                {
                    // Here m spans from the opening quote through the last comparison's closing
                    // quote, so a comment marker must come after that whole span.
                    if (ValidateOrSameLine(value, m, out bool isValidSymbol))
                    {
                        return IMPACT_RULE_MATCHED;
                    }
                    if (isValidSymbol)
                    {
                        symbolFound = true;
                    }
                }
            }

            // A comparison beside an OR with no comment marker after it is reported as correlated,
            // not matched.
            if (symbolFound)
            {
                return IMPACT_RULE_CORRELATED;
            }

            return IMPACT_NO_IMPACT;
        }

        /// <summary>
        /// Validate and OR payload.
        /// </summary>
        /// <param name="value">The full payload to validate.</param>
        /// <param name="m">The OR regex match.</param>
        /// <param name="validSymbol">True if found a valid symbol else false</param>
        /// <returns>True when OR is not legit</returns>
        private static bool ValidateOrSameLine(string value, Match m, out bool validSymbol)
        {
            // The out flag must be assigned on every path, so it starts false before either
            // pattern is tried.
            bool foundStringWithSymbol = false;
            validSymbol = foundStringWithSymbol;
            var mOrIndex = m.Index;
            var mOrConcat = m.Index + m.Length;

            // Quoted comparisons are tried before unquoted ones. Matching from the OR's index
            // finds the first comparison at or after it, and the leading \s* can start that match
            // inside the OR's trailing whitespace.
            var symbolMatch = _queoterTextSymbols.Match(value, mOrIndex);
            if (symbolMatch.Success && ValidateLoginSymbol(m, symbolMatch))
            {
                validSymbol = true;
                // A nearby comparison counts as a full match only when a comment marker appears
                // after the OR.
                if (IsValidSymbolAfterPosition(value, mOrConcat))
                {
                    return true;
                }
            }

            symbolMatch = _textSymbols.Match(value, m.Index);
            if (symbolMatch.Success && ValidateLoginSymbol(m, symbolMatch))
            {
                validSymbol = true;
                if (IsValidSymbolAfterPosition(value, mOrConcat))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Validate Login Symbol is prceded by the match by no more charapter than this.MAXIMUN_OR_SPACE_POSITION.
        /// </summary>
        /// <param name="originalMatch">The original or match.</param>
        /// <param name="secondMatch">The secondary match symbol.</param>
        /// <returns>True when secondMatch index is on range between OR syntax.</returns>
        private static bool ValidateLoginSymbol(Match originalMatch, Match secondMatch)
        {
            // The gap runs from the OR's end to the comparison's start and may be negative. For
            // "x' or '1'='1' --" the OR ends at 6 and the comparison starts at 5, giving -1, which
            // is under 10.
            return secondMatch.Index - (originalMatch.Index + originalMatch.Length) < MAXIMUN_OR_SPACE_POSITION;
        }

        /// <summary>
        /// Check if any end-line text is present on input after the given position.
        /// </summary>
        /// <param name="value">The full input text.</param>
        /// <param name="position">Inde position on the string.</param>
        /// <returns>True when symbol is present else false.</returns>
        private static bool IsValidSymbolAfterPosition(string value, int position)
        {
            for (int i = 0; i < _endLinesToSearch.Length; i++)
            {
                if (value.IndexOf(_endLinesToSearch[i], position, StringComparison.Ordinal) != -1)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion
    }
}
