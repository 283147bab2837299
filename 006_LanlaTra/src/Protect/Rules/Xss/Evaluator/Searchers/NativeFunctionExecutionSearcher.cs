using LanlaTra.Product.Protect.Rules.Xss;
using DalteNo.Logs;
using LanlaTra.Product.Protect.Rules.Evaluators;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Custom XSS searcher that looks for native JS function executions that don't take typical 
    /// single-quoted or double-quoted arguments that we can easily detect.
    /// </summary>
    public class NativeFunctionExecutionSearcher : CustomSearcher
    {
        private readonly Regex _pattern;
        private readonly FunctionCallFactory _functionCallFactory;

        /// <summary>
        /// Construct this custom searcher.
        /// </summary>
        /// <param name="regexFactory">Factory for creating regex with global timeouts.</param>
        public NativeFunctionExecutionSearcher(RegexFactory regexFactory)
            : base("CS-EXP-2")
        {
            _functionCallFactory = new FunctionCallFactory(regexFactory);
            // Function names are regex-escaped before being joined into the alternation.
            string regex = "(" + string.Join("|", XssConstants.CommonFunctions.Select(Regex.Escape).ToArray()) + ")(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)((`.*`)|(\\(.*\\)))";
            _pattern = regexFactory.Create(regex, true, true);
        }

        /// <summary>
        /// Check for native execution of XSS functions, such as 'alert(1)'
        /// </summary>
        /// <param name="value">Input to be validated.</param>
        /// <param name="cancellationToken">Brake glass in case of timeout.</param>
        /// <returns>Returns impact of 4 if a high-confidence XSS is found, 0 otherwise.</returns>
        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            MatchCollection matches = MatchCollection(value);
            if (matches == null || matches.Count == 0)
            {
                return 0;
            }

            for (int i = 0; i < matches.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return 0;
                }

                Match found = matches[i];
                int index = found.Index;
                // The substring starts at the match, so the function name comes first when the
                // FunctionCall is built.
                string sub = value.Substring(index);
                var call = _functionCallFactory.Create(sub);
                // The first match with a plausible argument decides the result; quoted or
                // single-word arguments count.
                if (call.LooksLikeValidArgumentExpression())
                {
                    return 4;
                }
            }

            return 0;
        }

        private MatchCollection MatchCollection(string value)
        {
            try
            {
                // This returns null on timeout, which ImpactOf treats as no match.
                MatchCollection matches = _pattern.Matches(value);
                // Reading Count runs the whole match here, so a timeout is caught below.
                _ = matches.Count;
                return matches;
            }
            catch (RegexMatchTimeoutException)
            {
                Logging.LogDebug(() => $"Pattern '{nameof(NativeFunctionExecutionSearcher)}' took longer than {_pattern.MatchTimeout.TotalMilliseconds}ms to execute."
                    + "and was cancelled to protect the client application. This may cause a false-negative.");
            }
            return null;
        }
    }
}
