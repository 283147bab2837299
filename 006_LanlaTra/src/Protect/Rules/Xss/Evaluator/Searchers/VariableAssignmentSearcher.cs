using LanlaTra.Product.Protect.Rules.Xss;
using LanlaTra.Product.Protect.Rules.Evaluators;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Custom XSS searcher for detecting variable assignment based attacks.
    /// </summary>
    public class VariableAssignmentSearcher : CustomSearcher
    {
        private readonly Regex _pattern;
        private readonly Regex _concatPattern;

        /// <summary>
        /// Construct this custom searcher.
        /// </summary>
        /// <param name="regexFactory">Factory for creating regex with global timeouts.</param>
        public VariableAssignmentSearcher(RegexFactory regexFactory)
            : base("CS-VARASSIGN-1")
        {
            // The assignment must be preceded by whitespace or ';', and its right side runs 1 to
            // 1000 characters up to the next ';'.
            _pattern = regexFactory.Create(@"[\s;][^\s;]+?\s*?=.{1,1000}?;", true, true);
            _concatPattern = regexFactory.Create(XssConstants.ConcatPattern, false, true);
        }

        /// <summary>
        /// Searches for variable assignment of dangerous XSS attack characters.
        /// </summary>
        /// <param name="value">Input to be validated.</param>
        /// <param name="cancellationToken">Brake glass in case of timeout.</param>
        /// <returns>Returns impact of 4 indicating an attack if found, 0 otherwise.</returns>
        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            Match match = DoesPatternMatch(_pattern, value, 0, "CS-VARASSIGN-1");
            if (match == null || !match.Success)
            {
                return 0;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                // Cancellation after a match yields 1.
                return 1;
            }

            if (value.IndexOf("+", StringComparison.OrdinalIgnoreCase) != -1)
            {
                // Concatenations are folded across the whole value before the function names are
                // checked.
                value = XssConstants.ReplaceConcat(_concatPattern, value);
            }

            if (XssConstants.StringContainsCommonXssFunctions(value))
            {
                return 4;
            }

            // An assignment without a known XSS function scores 1.
            return 1;
        }
    }
}
