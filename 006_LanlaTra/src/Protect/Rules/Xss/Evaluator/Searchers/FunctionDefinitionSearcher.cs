using LanlaTra.Product.Protect.Rules.Evaluators;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Custom searcher for function definitions (user-defined functions).
    /// </summary>
    public class FunctionDefinitionSearcher : CustomSearcher
    {
        private readonly Regex _pattern;

        /// <summary>
        /// Create a new <see cref="FunctionDefinitionSearcher"/>.
        /// </summary>
        /// <param name="regexFactory">Factory for creating regex with global timeouts.</param>
        public FunctionDefinitionSearcher(RegexFactory regexFactory)
            : base("CS-EXP-1")
        {
            _pattern = regexFactory.Create(@"function(?:\s*)(?:\/\*.*\*\/)?(?:\s*)\(.*\).*\{.*\}", true, true);
        }

        /// <summary>
        /// Check if 'function' exists and 'function ... (...) { ... }' is detected.
        /// </summary>
        /// <param name="value">Input to be validated.</param>
        /// <param name="cancellationToken">Brake glass in case of timeout.</param>
        /// <returns>Returns impact of 4 indicating an attack if found, 0 otherwise.</returns>
        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            // This is a case-insensitive pre-check. The regex starts at the first "function" and
            // may still match later in the value.
            int index = value.IndexOf("function", StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                return 0;
            }

            Match match = DoesPatternMatch(_pattern, value, index, nameof(FunctionDefinitionSearcher));
            if (match == null || !match.Success)
            {
                return 0;
            }

            // A definition match scores 4 straight away; cancellation is not checked here.
            return 4;
        }
    }
}
