using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using DalteNo.Logs;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class MapAccessSearcher : CustomSearcher
    {
        /// <summary>
        /// The names are joined with "|" into the regex alternation, so a name added here extends
        /// both the substring prefilter and the pattern.
        /// </summary>
        private static readonly List<string> jsGlobalObjectsToSearchFor = new List<string>
        {
            "document", "location", "window", "top", "this", "parent", "self", "frames"
        };

        private readonly Regex xssMapAccessRegex;

        private string ExecutionTimeoutMessage()
        {
            return
                $"Pattern '{nameof(MapAccessSearcher)}' took longer than {xssMapAccessRegex.MatchTimeout.TotalMilliseconds}ms to execute." +
                $"and was cancelled to protect the client application. This may cause a false-negative.";
        }

        public MapAccessSearcher(RegexFactory regexFactory)
            : base("CS-EVADE-MAPACCESS")
        {
            string xssMapAccessPattern = $"({string.Join("|", jsGlobalObjectsToSearchFor)})(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)\\[.*\\]";
            xssMapAccessRegex = regexFactory.Create(xssMapAccessPattern, true, true);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            for (int index1 = 0; index1 < jsGlobalObjectsToSearchFor.Count; ++index1)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return 0;
                }

                int index2 = value.IndexOf(jsGlobalObjectsToSearchFor[index1], StringComparison.Ordinal);

                if (index2 == -1)
                {
                    continue;
                }

                // Matching starts at this name's position, but the alternation can match any
                // listed name from there, such as a later "window[...]" after "document".
                MatchCollection matchCollection = GetMatches(value, index2);
                if (matchCollection == null ||
                    matchCollection.Count == 0)
                {
                    continue;
                }

                for (int index3 = 0; index3 < matchCollection.Count; ++index3)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return 0;
                    }

                    Match match = matchCollection[index3];
                    if (HasFunctionCallAfterwards(value, match))
                    {
                        return 4;
                    }
                }

                return 2;
            }

            return 0;
        }

        private MatchCollection GetMatches(string value, int indexStart)
        {
            try
            {
                var matches = xssMapAccessRegex.Matches(value, indexStart);
                // MatchCollection is evaluated lazily. Reading Count forces every match to be
                // found here, so a RegexMatchTimeoutException is raised inside this try rather
                // than later in the loop in ImpactOf.
                _ = matches.Count;
                return matches;
            }
            catch (RegexMatchTimeoutException)
            {
                Logging.LogDebug(() => ExecutionTimeoutMessage());
            }
            return null;
        }
    }
}
