using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Exclusions
{
    /// <summary>
    /// A matcher that wraps a UrlExclusion with a list of the the UrlExclusion's
    /// Urls converted to regex patterns. The class includes a method to determine
    /// whether a DTM uri matches any of its patterns and should thus be excluded.
    /// </summary>
    public class UrlExclusionMatcher
    {
        private readonly List<Regex> _regexList;
        private readonly UrlExclusion _urlExclusion;

        /// <summary>
        /// The wrapped url exclusion.
        /// </summary>
        public UrlExclusion UrlExclusion => _urlExclusion;

        /// <summary>
        /// Instantiate a regex from a url exclusion.
        /// </summary>
        /// <param name="exclusion">The url exclusion.</param>
        public UrlExclusionMatcher(UrlExclusion exclusion)
        {
            _urlExclusion = exclusion;
            _regexList = new List<Regex>();

            // A null exclusion or null Urls leaves the list empty; MatchesUri then still reads
            // UrlExclusion.MatchStrategy, so a null exclusion only fails at match time.
            if (exclusion?.Urls != null)
            {
                foreach (var url in exclusion.Urls)
                {
                    // Each pattern is compiled once here, so a malformed pattern throws from this
                    // constructor and no matcher is built for the exclusion.
                    _regexList.Add(new Regex(url, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline));
                }
            }
        }

        /// <summary>
        /// Given a url uri determines if it is matched by any of the exclusion's patterns.
        /// 
        /// Note: if the match strategy is IGNORE and the url exclusion has no urls then this
        /// method returns true.
        /// </summary>
        /// <param name="uri">The dtm uri.</param>
        /// <returns>
        /// true if 
        /// 1) the exclusion strategy is ONLY and the uri matches any url pattern
        /// 2) the exclusion strategy is IGNORE and the url exclusion has no urls
        /// false otherwise
        /// </returns>
        public bool MatchesUri(string uri)
        {
            // IGNORE with no patterns matches every uri, which is how an exclusion turns a rule
            // off for all URLs.
            if (UrlExclusion.MatchStrategy == UrlMatchingStrategy.IGNORE && _regexList.Count == 0)
            {
                return true;
            }

            // IGNORE with patterns, and ONLY with none, fall through to false, so neither excludes
            // anything.
            if (UrlExclusion.MatchStrategy == UrlMatchingStrategy.ONLY && _regexList.Count > 0)
            {
                if (!string.IsNullOrEmpty(uri))
                {
                    // A uri is excluded when any one pattern matches; patterns are not anchored,
                    // so they can match part of the uri.
                    return _regexList.Any(r => r.IsMatch(uri));
                }
            }

            return false;
        }
    }
}
