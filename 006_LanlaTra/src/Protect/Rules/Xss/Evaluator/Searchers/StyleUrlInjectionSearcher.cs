using LanlaTra.Protect.Rules.Evaluators;
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Custom XSS searcher/scorer that checks for style CSS attributes that don't allow 'style' as a keyword.
    /// </summary>
    public class StyleUrlInjectionSearcher : CustomSearcher
    {
        private readonly Regex _pattern;

        /// <summary>
        /// Construct this custom searcher.
        /// </summary>
        /// <param name="regexFactory">Factory for creating regex with global timeouts.</param>
        public StyleUrlInjectionSearcher(RegexFactory regexFactory)
            : base("CS-EVADE-STYLE")
        {
            _pattern = regexFactory.Create("(?:background(?:\\-image)?|border(?:\\-image(?:\\-source)?)?|content|cursor|list\\-style(?:\\-image)?|mask(?:\\-image)?|offset\\-path|src)", false, false);
        }

        /// <summary>
        /// Searches for 'style=' and then checks if more url(http or background-image:num found.
        /// If found, the 'style' attack likely is being used to evade filtering of the XSS keyword.
        /// </summary>
        /// <param name="value">Input to be validated.</param>
        /// <param name="cancellationToken">Brake glass in case of timeout.</param>
        /// <returns>Returns impact of 3 or 4 indicating an attack if found, 0 otherwise.</returns>
        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            string lower = value.ToLower();
            int index = lower.IndexOf("style", StringComparison.OrdinalIgnoreCase);
            // A "style" at position 0 is rejected, just like a missing one.
            if (index <= 0)
            {
                return 0;
            }

            // The value 5 is the length of "style".
            int afterStylePropertyIndex = index + 5;
            if (!FollowedByEquals(lower, afterStylePropertyIndex))
            {
                return 0;
            }

            // Search for known style CSS attributes that will trigger XSS either in IE or Chrome
            int urlIndex = lower.IndexOf("url(", index, StringComparison.OrdinalIgnoreCase);
            if (urlIndex > 0)
            {
                int length = urlIndex - afterStylePropertyIndex;
                string afterStyle = lower.Substring(afterStylePropertyIndex, length);
                Match match = DoesPatternMatch(_pattern, afterStyle, 0, nameof(StyleUrlInjectionSearcher));
                if (match != null && match.Success)
                {                    
                    return 3;
                }
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return 0;
            }

            int bgImgIndex = lower.IndexOf("background-image:", afterStylePropertyIndex, StringComparison.OrdinalIgnoreCase);
            if (bgImgIndex > 0)
            {
                // The value 17 is the length of "background-image:".
                int numIndex = bgImgIndex + 17;
                // The digits are checked at offsets 1 to 4 past the colon, so one character is
                // skipped. For example, "background-image: 1234" scores 4.
                if (numIndex + 4 < lower.Length && char.IsDigit(lower[numIndex + 1]) && char.IsDigit(lower[numIndex + 2]) && char.IsDigit(lower[numIndex + 3]) && char.IsDigit(lower[numIndex + 4]))
                {
                    return 4;
                }
            }

            return 0;
        }

        /// <summary>
        /// This returns true if the first non-whitespace character at or after the index is '=';
        /// false otherwise.
        /// </summary>
        private bool FollowedByEquals(string lower, int index)
        {
            for (int i = index; i < lower.Length; i++)
            {
                if (char.IsWhiteSpace(lower[i]))
                {
                    continue;
                }
                if (lower[i] == '=')
                {
                    return true;
                }
                return false;
            }
            return false;
        }
    }
}
