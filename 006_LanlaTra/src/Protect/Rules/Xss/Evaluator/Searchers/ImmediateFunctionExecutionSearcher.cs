using LanlaTra.Product.Protect.Rules.Xss;
using LanlaTra.Product.Protect.Rules.Evaluators;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Custom searcher for XSS that looks for immediate function execution through concat string functions.
    /// </summary>
    public class ImmediateFunctionExecutionSearcher : CustomSearcher
    {
        private readonly Regex _pattern;
        private readonly Regex _concatPattern;

        /// <summary>
        /// Construct this custom searcher.
        /// </summary>
        /// <param name="regexFactory">Factory for creating regex with global timeouts.</param>
        public ImmediateFunctionExecutionSearcher(RegexFactory regexFactory) : base("CS-EXP-3")
        {
            _pattern = regexFactory.Create(@"Function(?:\s*)(?:\/\*.*\*\/)?(?:\s*)(\(.*\))(?:\s*)(?:\/\*.*\*\/)?(?:\s*)(`.*`|\(.*\))", true, true);
            _concatPattern = regexFactory.Create(XssConstants.ConcatPattern, false, true);
        }

        /// <summary>
        /// Validates 'Function ... (...) . (...)|`...`)'
        /// </summary>
        /// <param name="value">Input to be validated.</param>
        /// <param name="cancellationToken">Brake glass in case of timeout.</param>
        /// <returns>Returns impact of 4 indicating an attack if found, 0 otherwise.</returns>
        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            // This also finds lowercase "function", because the comparison ignores case.
            int index = value.IndexOf("Function", StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                return 0;
            }

            Match match = DoesPatternMatch(_pattern, value, index, nameof(ImmediateFunctionExecutionSearcher));
            if (match == null || !match.Success)
            {
                return 0;
            }

            // Cancellation right after the match gives 0, but after concat folding it gives 2.
            if (cancellationToken.IsCancellationRequested)
            {
                return 0;
            }

            // The value 8 is the length of "Function"; only a '+' after the keyword triggers
            // concat folding.
            index = value.IndexOf("+", index + 8, StringComparison.OrdinalIgnoreCase);
            if (index != -1)
            {
                value = XssConstants.ReplaceConcat(_concatPattern, value);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return 2;
            }

            // The score reaches 4 only when a common XSS function name appears after folding.
            // Otherwise, the match scores 2.
            if (XssConstants.StringContainsCommonXssFunctions(value))
            {
                return 4;
            }

            return 2;
        }
    }
}
