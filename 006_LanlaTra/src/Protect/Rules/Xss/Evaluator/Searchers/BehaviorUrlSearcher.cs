using LanlaTra.Product.Protect.Rules.Evaluators;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// IE-specific CSS "behavior" property value allows executing external component URLs
    /// </summary>
    public class BehaviorUrlSearcher : CustomSearcher
    {
        private readonly Regex _pattern;

        /// <summary>
        /// Construct this custom searcher.
        /// </summary>
        /// <param name="regexFactory">Factory for creating regex with timeouts.</param>
        public BehaviorUrlSearcher(RegexFactory regexFactory)
            : base("CS-LOC-1")
        {
            _pattern = regexFactory.Create(@"behavior(?:\s*)(?:\/\*.*\*\/)?(?:\s*):(?:\s*)(?:\/\*.*\*\/)?(?:\s*)url", true, true);
        }

        /// <summary>
        /// Searching for 'behavior: url'. If found, this is the IE behaviors attack pattern.
        /// </summary>
        /// <param name="value">Input to be validated.</param>
        /// <param name="cancellationToken">Brake glass in case of timeout.</param>
        /// <returns>Returns findingImpact of 4 indicating an attack if found, 0 otherwise.</returns>
        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            // The value is lowered once so the index found here also applies to the original
            // value, which is passed to the regex.
            string lower = value.ToLower();
            int index = lower.IndexOf("behavior", StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                return 0;
            }

            // This is a cheap pre-check before the regex. "url" must begin at least one character
            // past the 8-letter "behavior".
            if (index + 9 > lower.Length || lower.IndexOf("url", index + 9, StringComparison.OrdinalIgnoreCase) == -1)
            {
                return 0;
            }

            Match match = DoesPatternMatch(_pattern, value, index, nameof(BehaviorUrlSearcher));
            if (match == null || !match.Success)
            {
                return 0;
            }

            // A cancelled check after a regex match yields the lower score of 2 instead of 0.
            if (cancellationToken.IsCancellationRequested)
            {
                return 2;
            }

            // A behavior url with no function call after it is scored 2, not 4.
            if (!HasFunctionCallAfterwards(value, match))
            {
                return 2;
            }

            return 4;
        }
    }
}
