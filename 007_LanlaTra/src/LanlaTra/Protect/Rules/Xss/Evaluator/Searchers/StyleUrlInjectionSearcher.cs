/*
 * Scores lowercased text with two checks, both anchored on the first "position:" that is followed
 * by '='. The text from after the marker up to the first ';' is matched against a url('javascript:
 * pattern, which scores 3. If that fails, the first "expression" after the marker is found, and
 * four digit checks at fixed offsets past it score 4. A missing marker, a missing '=' or too
 * little trailing text gives 0. A cancellation request between the two checks also gives 0.
 */
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class StyleUrlInjectionSearcher : CustomSearcher
    {
        private readonly Regex _pattern;

        public StyleUrlInjectionSearcher(RegexFactory regexFactory) : base(XssSignatures.StyleUrlInjectionSearcher)
        {
            _pattern = regexFactory.Create("url\\s*\\(\\s*('|\")\\s*javascript\\s*:", false, false, false);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            // All later searches run on this lowercased copy, so "POSITION:" and "Expression" also
            // match.
            var lower = value.ToLower();
            var firstIdx = lower.IndexOf("position:", System.StringComparison.Ordinal);

            // A marker at index 0 is treated the same as a missing one.
            if (firstIdx <= 0)
            {
                return 0;
            }

            var indexOfValue = firstIdx + "position:".Length;
            // Only whitespace may sit between "position:" and the '='.
            if (!FollowedByEquals(lower, indexOfValue))
            {
                return 0;
            }

            // "position:" contains no ';', so any hit lies at or after indexOfValue and the length
            // below is never negative. The slice includes the '=' and what follows it.
            var equalsIndex = lower.IndexOf(";", firstIdx, System.StringComparison.Ordinal);
            if (equalsIndex > 0)
            {
                var length = equalsIndex - indexOfValue;
                var positionValue = lower.Substring(indexOfValue, length);
                var match = DoesPatternMatch(_pattern, positionValue, 0, "StyleUrlInjectionSearcher");
                if (match?.Success == true)
                {
                    return 3;
                }
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return 0;
            }

            var indexOfColon = lower.IndexOf("expression", indexOfValue, System.StringComparison.Ordinal);
            if (indexOfColon <= 0)
            {
                return 0;
            }

            var digitsStart = indexOfColon + 17;
            // This guard keeps digitsStart + 4 inside the string before the four characters after
            // digitsStart are read.
            if (digitsStart + 4 >= lower.Length)
            {
                return 0;
            }

            if (char.IsDigit(lower[digitsStart + 1]) &&
                char.IsDigit(lower[digitsStart + 2]) &&
                char.IsDigit(lower[digitsStart + 3]) &&
                char.IsDigit(lower[digitsStart + 4]))
            {
                return 4;
            }
            return 0;
        }

        /// <summary>
        /// Skips whitespace from index and returns true only if the first other character is '='.
        /// Reaching the end of the string returns false.
        /// </summary>
        private bool FollowedByEquals(string lower, int index)
        {
            for (var i = index; i < lower.Length; i++)
            {
                if (!char.IsWhiteSpace(lower[i]))
                {
                    if (lower[i] == '=')
                    {
                        return true;
                    }
                    return false;
                }
            }
            return false;
        }
    }
}
