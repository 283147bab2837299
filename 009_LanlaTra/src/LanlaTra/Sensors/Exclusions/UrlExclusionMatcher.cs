/*
 * Compiles an exclusion's URL patterns once into case-insensitive regexes, then decides whether a
 * URI falls under that exclusion by its match strategy. ALL with no patterns matches any URI. ONLY
 * matches when any pattern is found in a non-empty URI. Every other case gives false.
 */
using DalteNo.TeamServerMessages;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanlaTra.Sensors.Exclusions
{
    public class UrlExclusionMatcher
    {
        private readonly List<Regex> patternsToMatch;

        public UrlExclusion UrlExclusion { get; }

        public UrlExclusionMatcher(UrlExclusion exclusion)
        {
            UrlExclusion = exclusion;
            // Stays empty when the exclusion or its Urls is null. A malformed pattern makes the
            // Regex constructor throw here.
            patternsToMatch = new List<Regex>();

            if (exclusion != null && exclusion.Urls != null)
            {
                foreach (var regEx in exclusion.Urls)
                {
                    // Singleline lets '.' match newlines, and IsMatch searches anywhere in the
                    // string, so a pattern matches at any position unless it is anchored.
                    patternsToMatch.Add(new Regex(regEx, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline));
                }
            }
        }

        public bool MatchesUri(string uri)
        {
            var matchStrategy = UrlExclusion.MatchStrategy;

            switch (matchStrategy)
            {
                case UrlMatchingStrategy.ALL:
                    if (patternsToMatch.Count == 0)
                    {
                        return true;
                    }
                    // ALL with one or more patterns leaves the switch and returns false.
                    break;
                case UrlMatchingStrategy.ONLY:
                    // ONLY with no patterns also returns false.
                    if (patternsToMatch.Count <= 0) break;
                    var reqUriString = uri;
                    if (string.IsNullOrEmpty(uri))
                    {
                        return false;
                    }

                    // With IgnoreCase, the pattern ^/admin matches /Admin/users.
                    return patternsToMatch.Any(regex => regex.IsMatch(reqUriString));
            }

            return false;
        }
    }
}
