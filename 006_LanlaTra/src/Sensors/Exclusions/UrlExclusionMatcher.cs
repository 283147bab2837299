namespace LanlaTra.Sensors.Exclusions
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using DalteNo.TeamServerMessages;

    /// <summary>
    /// Encapsulates the logic to check whether a URL matches the patterns in a UrlExclusion.
    /// </summary>
    public class UrlExclusionMatcher
    {
        /// <summary>
        /// Compiled once in the constructor, so every call to MatchesUri reuses the same regexes;
        /// an invalid pattern throws here, at construction.
        /// </summary>
        private readonly List<Regex> _urlPatterns;

        public UrlExclusion UrlExclusion { get; private set; }

        public UrlExclusionMatcher(UrlExclusion exclusion)
        {
            UrlExclusion = exclusion;
            _urlPatterns = new List<Regex>();

            if (exclusion?.Urls != null)
            {
                foreach (var url in exclusion.Urls)
                {
                    // Patterns are unanchored regexes, so "admin" matches any URI containing it;
                    // IgnoreCase makes "/Admin" and "/admin" equal.
                    _urlPatterns.Add(new Regex(url, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline));
                }
            }
        }

        /// <summary>
        /// True only for MatchAll with no patterns, or Equals with a non-empty URI matching at
        /// least one pattern; MatchAll with patterns, and any other strategy, never match.
        /// </summary>
        public bool MatchesUri(string uri)
        {
            // Default strategy: match all URLs (no urls specified)
            if (UrlExclusion.MatchStrategy == UrlMatchingStrategy.MatchAll && _urlPatterns.Count == 0)
            {
                return true;
            }

            // Equals strategy: match if the URI matches any pattern
            return UrlExclusion.MatchStrategy == UrlMatchingStrategy.Equals
                   && _urlPatterns.Count > 0
                   && !string.IsNullOrEmpty(uri)
                   && _urlPatterns.Any(pattern => pattern.IsMatch(uri));
        }
    }
}
