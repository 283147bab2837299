using System;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class BehaviorUrlSearcher : CustomSearcher
    {
        private readonly Regex xssBehaviorUrlRegex;

        public BehaviorUrlSearcher(RegexFactory regexFactory)
            : base("CS-LOC-1")
        {
            xssBehaviorUrlRegex = regexFactory.Create(@"behavior(?:\s*)(?:\/\*.*\*\/)?(?:\s*):(?:\s*)(?:\/\*.*\*\/)?(?:\s*)url", true, true);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            var lowerValue = value.ToLower();

            // Every path in the body returns, so only the first "behavior" occurrence is examined;
            // the lowercased copy is used only for these substring searches, while the regex runs
            // on the original value.
            for (var index = lowerValue.IndexOf("behavior", StringComparison.Ordinal); index != -1; index = lowerValue.IndexOf("behavior", index + 1, StringComparison.Ordinal))
            {
                // 9 is the length of "behavior" plus 1 for this search.
                // Check for performance the index of "url" then run overhead regex.
                if (index + 9 > lowerValue.Length || lowerValue.IndexOf("url", index + 9, StringComparison.Ordinal) == -1)
                {
                    return 0;
                }

                var xssBehaviorCheckMatch = DoesPatternMatch(xssBehaviorUrlRegex, value, index, "BehaviorUrlSearcher");
                if (xssBehaviorCheckMatch == null ||
                    !xssBehaviorCheckMatch.Success)
                {
                    return 0;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return 2;
                }

                if (!HasFunctionCallAfterwards(value, xssBehaviorCheckMatch))
                {
                    return 2;
                }

                return 4;
            }

            return 0;
        }
    }
}
