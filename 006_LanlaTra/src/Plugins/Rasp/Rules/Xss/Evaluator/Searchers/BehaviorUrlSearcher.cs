/*
 * Scores CSS behavior/url includes. Cheap ordinal searches on a lowercased copy look for
 * "behavior" and a later "url", and only then does the builder regex run from that spot. A match
 * scores 3 when parenthesised text follows it and 2 otherwise; anything else scores 0.
 */
using System;
using System.Text.RegularExpressions;

namespace LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator.Searchers
{
    public class BehaviorUrlSearcher : CustomSearcher
    {
        private Regex _pattern;

        /// <summary>
        /// Behavior: url searcher for css file includes. Inclusion of executable js used to be super dangerous in IE.
        /// </summary>
        public BehaviorUrlSearcher() : base("CS-LOC-1")
        {
            PatternBuilder builder = new PatternBuilder();
            _pattern = builder.Literally("behavior")
                .SomeOrNoBlockCommentsAndSpaces()
                .Literally(":")
                .SomeOrNoBlockCommentsAndSpaces()
                .Literally("url")
                .Build();

        }

        public override int ImpactOf(string value)
        {
            string lowerCased = value.ToLower();
            // "behavior" is 8 characters, so +9 starts the url search one character past the word.
            // For "behavior:url(x)" the search starts at 9 and finds url there. The length guard
            // keeps that start within IndexOf's allowed range.
            int highestBehaviorIssueVector = lowerCased.IndexOf("behavior", StringComparison.Ordinal);
            if (highestBehaviorIssueVector != -1 && highestBehaviorIssueVector + 9 <= lowerCased.Length && lowerCased.IndexOf("url", highestBehaviorIssueVector + 9, StringComparison.Ordinal) != -1)
            {
                Match m = _pattern.Match(value, highestBehaviorIssueVector);
                if (m.Success)
                {
                    if (HasFunctionCallAfterwards(value, m))
                        return 3;
                    return 2;
                }
            }
            return 0;
        }
    }
}
