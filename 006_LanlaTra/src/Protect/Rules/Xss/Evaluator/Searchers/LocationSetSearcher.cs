using LanlaTra.Product.Protect.Rules.Xss;
using DalteNo.Logs;
using LanlaTra.Product.Protect.Rules.Evaluators;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Customer XSS searcher that looks for patterns in location assignments.
    /// </summary>
    public class LocationSetSearcher : CustomSearcher
    {
        private readonly Regex _pattern;
        private readonly Regex _concatPattern;

        /// <summary>
        /// Construct this custom seaercher.
        /// </summary>
        /// <param name="regexFactory">Factory for creating regex with global timeouts.</param>
        public LocationSetSearcher(RegexFactory regexFactory)
            : base("CS-LOC-1")
        {
            _pattern = regexFactory.Create(@"location(?:\s*)(?:\/\*.*\*\/)?(?:\s*)=.*", true, true);
            _concatPattern = regexFactory.Create(XssConstants.ConcatPattern, false, true);
        }

        /// <summary>
        /// Searches first for 'location = ...' then 'location = ... + ...'
        /// </summary>
        /// <param name="value">Input to be validated.</param>
        /// <param name="cancellationToken">Brake glass in case of timeout.</param>
        /// <returns>Returns impact of 4 indicating an attack if found, or impact of 0 or 1 for variations.</returns>
        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            // The regex runs from the first "location", ignoring case.
            int index = value.IndexOf("location", StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                return 0;
            }

            Match match = DoesPatternMatch(_pattern, value, index, nameof(LocationSetSearcher));
            if (match == null || !match.Success)
            {
                return 0;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return 1;
            }

            // A '+' must follow "location" (8 characters). A plain assignment with no
            // concatenation scores 1.
            index = value.IndexOf("+", index + 8, StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                return 1;
            }

            // The concat pattern is searched across the whole value, not just after the '+'.
            match = DoesPatternMatch(_concatPattern, value, 0, "LocationSetSearcher-XssConcat");
            if (match == null || !match.Success)
            {
                return 1;
            }

            return 4;
        }
    }
}
