/*
 * Scores values that look like an or followed by a comparison. ImpactOf first tries each or
 * surrounded by spaces, then a spaceless quoted form only if none of those had a nearby condition.
 * For each candidate, IsMatchAdjacentWithCommentsAfter looks for a quoted or numeric comparison
 * within the distance limit; with a comment marker later in the value the score is 4, without one
 * 3, and with no nearby condition 0. The four patterns are static fields that each construction
 * rebuilds.
 */
using System.Text.RegularExpressions;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;

namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection {

    public class SimpleOrSearcher : CustomSearcher {

        /// <summary>
        /// Adjacency needs condition start minus or end below 10: an or ending at 6 accepts a
        /// condition starting at 15 but not at 16.
        /// </summary>
        private const int MaxAllowedOrConditionDistance = 10;
        private static readonly string[] COMPARATORS = { "<", ">", "!=", ">=", "<=", "=", "<>" };
        private static readonly string[] COMMENTS = { "#", "--", "/*" };

        private static Regex _orPattern;
        private static Regex _quotedPattern;
        private static Regex _numericPattern;
        private static Regex _spacelessOrPattern;
        
        public SimpleOrSearcher() : base("TRUING_STRING_INJ") {
            _spacelessOrPattern = Builder()
                .Quote()
                .ZeroOrMoreSpaces()
                .Literally("or")
                .ZeroOrMoreSpaces()
                .Quote()
                .Anything()
                .Quote()
                .ZeroOrMoreSpaces()
                .AnyOfTheseStringLiterals(COMPARATORS)
                .ZeroOrMoreSpaces()
                .Quote()
                .Build();

            _orPattern = Builder()
                .AtLeastOneSpace()
                .Literally("or")
                .AtLeastOneSpace()
                .Build();

            _quotedPattern = Builder()
                .ZeroOrMoreSpaces()
                .Quote()
                .NumbersAndLetters(true)
                .Quote()
                .ZeroOrMoreSpaces()
                .AnyOfTheseStringLiterals(COMPARATORS)
                .ZeroOrMoreSpaces()
                .Quote()
                .NumbersAndLetters(true)
                .Build();

            _numericPattern = Builder()
                .ZeroOrMoreSpaces()
                .NumbersAndLetters(true)
                .ZeroOrMoreSpaces()
                .AnyOfTheseStringLiterals(COMPARATORS)
                .ZeroOrMoreSpaces()
                .NumbersAndLetters(true)
                .Build();
        }

        public override int ImpactOf(string value) {
            bool foundMatchWithoutComments = false;

            MatchCollection matches = _orPattern.Matches(value);
            for (int i = 0; i < matches.Count; i++) {
                var match = matches[i];
                bool adjacentMatchFound;
                // A comment after any adjacent or ends the scan at once with 4; otherwise later or
                // matches are still checked.
                if (IsMatchAdjacentWithCommentsAfter(value, match, out adjacentMatchFound)) {
                    return 4;
                }

                if (adjacentMatchFound) {
                    foundMatchWithoutComments = true;
                }
            }

            // The spaceless form is only tried when no spaced or had an adjacent condition, since
            // that already fixes the result at 3.
            if (!foundMatchWithoutComments) {
                MatchCollection spacelessMatches = _spacelessOrPattern.Matches(value);
                for (int i = 0; i < spacelessMatches.Count; i++) {
                    var match = spacelessMatches[i];
                    bool adjacentMatchFound;
                    if (IsMatchAdjacentWithCommentsAfter(value, match, out adjacentMatchFound)) {
                        return 4;
                    }

                    if (adjacentMatchFound) {
                        foundMatchWithoutComments = true;
                    }
                }
            }

            if (!foundMatchWithoutComments) {
                return 0;
            }

            return 3;
        }

        private static bool IsMatchAdjacentWithCommentsAfter(string value, Match match, out bool adjacentMatchFound) {
            adjacentMatchFound = false;

            // For a spaceless match the or span is the whole match, so orEnd falls after its
            // comparison and the comment search starts there.
            int orStart = match.Index;
            int orEnd = match.Index + match.Length;

            // The search starts at orStart, not orEnd, so a condition found before orEnd yields a
            // negative distance, which IsAdjacent still accepts.
            Match quotedMatch = _quotedPattern.Match(value, orStart);
            if (quotedMatch.Success && IsAdjacent(match, quotedMatch)) {
                adjacentMatchFound = true;

                if (ContainsCommentsAfter(value, orEnd)) {
                    return true;
                }
            }

            // Runs even when the quoted condition was adjacent, so either pattern can set
            // adjacentMatchFound.
            Match numericMatch = _numericPattern.Match(value, match.Index);
            if (numericMatch.Success && IsAdjacent(match, numericMatch)) {
                adjacentMatchFound = true;

                if (ContainsCommentsAfter(value, orEnd)) {
                    return true;
                }
            }

            return false;
        }

        private static bool IsAdjacent(Match orMatch, Match conditionMatch) {
            return conditionMatch.Index - (orMatch.Index + orMatch.Length) < MaxAllowedOrConditionDistance;
        }

        private static bool ContainsCommentsAfter(string value, int idx) {
            for (int i = 0; i < COMMENTS.Length; ++i) {
                if (-1 != value.IndexOf(COMMENTS[i], idx, System.StringComparison.Ordinal)){
                    return true;    
                }
            }

            return false;
        }
    }
}
