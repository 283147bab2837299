/*
 * Decides whether a URI is covered by one URL exclusion: the constructor compiles the exclusion's
 * URL patterns once, and MatchesUri tests a URI against them according to the exclusion's match
 * strategy.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.AppCreate;

namespace LanlaTra.Exclusions {
    public class UrlExclusionMatcher {
        private readonly List<Regex> _urlPatterns;

        public UrlExclusion UrlExclusion { get; }

        public UrlExclusionMatcher(UrlExclusion exclusion) {
            UrlExclusion = exclusion;

            _urlPatterns = new List<Regex>();
            if (exclusion?.Urls != null) {
                foreach (var pattern in exclusion.Urls) {
                    // Each pattern is matched case-insensitively, with '.' also matching newlines.
                    _urlPatterns.Add(new Regex(pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled));
                }
            }
        }

        public bool MatchesUri(string uri) {
            switch (UrlExclusion.MatchStrategy) {
                case UrlMatchingStrategy.ALL:
                    // ALL matches every URI only when the pattern list is empty; with patterns
                    // present it falls through to false.
                    if (_urlPatterns.Count == 0) {
                        return true;
                    }

                    break;
                case UrlMatchingStrategy.ONLY:
                    if (_urlPatterns.Count > 0) {
                        // A null or empty URI never matches here; the first regex that matches
                        // returns true.
                        if (!string.IsNullOrEmpty(uri)) {
                            foreach (var regex in _urlPatterns) {
                                if (regex.IsMatch(uri)) {
                                    return true;
                                }
                            }
                        }
                    }

                    break;
            }

            return false;
        }
    }

}
