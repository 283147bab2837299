using DalteNo.Logs;
using LanlaTra.Product.Protect.Rules.Evaluators;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Custom XSS searcher/scorer that finds the map access pattern.
    /// </summary>
    public class MapAccessSearcher : CustomSearcher
    {
        private static readonly List<string> Keywords = new List<string>
        {
             "document",
             "location",
             "window",
             "top",
             "this",
             "parent",
             "self",
             "frames",
        };

        private readonly Regex _pattern;

        /// <summary>
        /// Construct this custom searcher.
        /// </summary>
        /// <param name="regexFactory">Factory for creating regex with global timeouts.</param>
        public MapAccessSearcher(RegexFactory regexFactory)
            : base("CS-EVADE-MAPACCESS")
        {
            string regex = "(" + string.Join("|", Keywords.ToArray()) + ")(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)\\[.*\\]";
            _pattern = regexFactory.Create(regex, true, true);
        }

        /// <summary>
        /// Searches for special map keywords such as 'document' and 'self'.
        /// If found a function call (e.g. `window['alert']('1');`) afterwards, this is an XSS.
        /// </summary>
        /// <param name="value">Input to be validated.</param>
        /// <param name="cancellationToken">Brake glass in case of timeout.</param>
        /// <returns>Returns impact of 0, 2 or 4 depending on if found.</returns>
        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            // Keywords are tried in list order. The first keyword whose regex finds matches
            // decides the result, even if a later keyword would score 4.
            for (int keywordIdx = 0; keywordIdx < Keywords.Count; keywordIdx++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return 0;
                }

                string keyword = Keywords[keywordIdx];
                int index = value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
                if (index == -1)
                {
                    continue;
                }

                // Matching starts at this keyword's first occurrence, but any keyword in the
                // alternation may match after that point.
                var matches = FindMatches(value, index);
                if (matches == null || matches.Count == 0)
                {
                    continue;
                }

                for (int matchIdx = 0; matchIdx < matches.Count; matchIdx++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Cancellation here gives 0, not the partial score.
                        return 0;
                    }

                    Match match = matches[matchIdx];
                    if (HasFunctionCallAfterwards(value, match))
                    {
                        return 4;
                    }
                }

                // Keyword was found with '[', matches were found, but none of the matches are followed by
                // function calls. This looks sketchy, but not entirely worth blocking.
                return 2;
            }

            return 0;
        }

        private MatchCollection FindMatches(string value, int idx)
        {
            try
            {
                // This returns null on timeout, which the caller treats as no match.
                MatchCollection matches = _pattern.Matches(value, idx);
                // Reading Count runs the whole match here, so a timeout is caught below.
                _ = matches.Count;
                return matches;
            }
            catch (RegexMatchTimeoutException)
            {
                Logging.LogDebug(() => $"Pattern '{nameof(MapAccessSearcher)}' took longer than {_pattern.MatchTimeout.TotalMilliseconds}ms to execute."
                    + "and was cancelled to protect the client application. This may cause a false-negative.");
            }
            return null;
        }
    }
}
