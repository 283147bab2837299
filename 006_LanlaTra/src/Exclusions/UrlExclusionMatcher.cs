using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Exclusions
{
    /// <summary>
    /// This class creates a match object from any URL exclusion
    /// </summary>
    public class UrlExclusionMatcher
    {
        /// <summary>
        /// A list of regex objects created from the URL patterns from the exclusion
        /// </summary>
        private readonly List<Regex> _urlPatterns;

        /// <summary>
        /// The URL exclusion this matcher object matches agains
        /// </summary>
        public UrlExclusion UrlExclusion { get; }

        public UrlExclusionMatcher(UrlExclusion exclusion)
        {
            // The exclusion may be null here, but MatchesUri reads UrlExclusion.MatchStrategy and
            // so needs a non-null exclusion.
            UrlExclusion = exclusion;
            _urlPatterns = new List<Regex>();
            // just need to compile the regex patterns
            if (exclusion?.Urls != null)
            {
                foreach (var pattern in exclusion.Urls)
                {
                    // Patterns are compiled once per matcher and matched case-insensitively. An
                    // invalid pattern throws here, during construction.
                    _urlPatterns.Add(new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline));
                }
            }
        }

        /// <summary>
        /// Checks if the uri should be matched against the patterns of the exclusion.
        /// We use the <see cref="UrlMatchingStrategy"/> and <see cref="_urlPatterns"/>.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public bool MatchesUri(string uri)
        {
            // if it exact match and there is a list null or empty, it is a match
            if (UrlExclusion.MatchStrategy == UrlMatchingStrategy.EXACT && _urlPatterns.Count == 0)
            {
                // An EXACT exclusion with no URL patterns matches every URI, even a null or empty
                // one.
                return true;
            }
            else if (UrlExclusion.MatchStrategy == UrlMatchingStrategy.REGEX && _urlPatterns.Count > 0 && !string.IsNullOrEmpty(uri))
            {
                // Any single pattern that matches is enough. REGEX with no patterns, or with an
                // empty URI, falls through to false.
                return _urlPatterns.Any(pattern => pattern.IsMatch(uri));
            }

            // An EXACT exclusion that has patterns never matches here, because the patterns are
            // not compared to the URI.
            return false;
        }
    }
}
