/*
 * Custom searcher "CS-TARGET-01" for markup. It extracts the href targets of anchor tags and the
 * src targets of img tags, scores each with CalculateTargetSuspiciousScore, and returns the
 * highest score capped at 3. A link scoring 3 returns at once, before any image tag is examined.
 */
using System;
using System.Text.RegularExpressions;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;

namespace LanlaTra.Sensors.Rasp.Rules.Xss.Evaluator.Searchers
{
    public class LinkAndSrcTargetSearcher : CustomSearcher
    {
        /// <summary>
        /// The target is captured lazily up to an optional quote, optional whitespace and '&gt;'.
        /// For example, &lt;a href="javascript:x"&gt; yields the target javascript:x. Groups[1] is
        /// this named group, the only capture group in the pattern.
        /// </summary>
        private Regex _linkTargetPattern = new Regex("<a.*?href\\s*=\"?(?<target>.+?)\"?\\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private Regex _imgSrcPattern = new Regex("<img.*?src\\s*=\"?(?<target>.+?)\"?\\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches a percent-escape whose first hex digit is 6 or 7 and whose second is a digit or
        /// an upper-case A to F.
        /// </summary>
        static Regex _urlEncodedPattern = new Regex("%(6|7)(\\d|(A|B|C|D|E|F))", RegexOptions.Compiled);
        static Regex _htmlEncodedPattern = new Regex("&#\\d{2,4};?", RegexOptions.Compiled);
        static Regex _htmlHexEncodedPattern = new Regex("&#x((\\d|A-F|a-f){2,4});?", RegexOptions.Compiled);
        /// <summary>
        /// A dotted quad with each part limited to 0 to 255, such as 10.0.0.1.
        /// </summary>
        static Regex _ipAddressPattern = new Regex("(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)", RegexOptions.Compiled);
        /// <summary>
        /// An http URL whose host starts with digits; it is only consulted when no dotted quad is
        /// present.
        /// </summary>
        static Regex _numericAddress = new Regex("http://\\d+", RegexOptions.Compiled);
        static Regex _whitespace = new Regex("\\s", RegexOptions.Compiled);

        public LinkAndSrcTargetSearcher()
          : base("CS-TARGET-01")
        {
        }

        public override int ImpactOf(string value)
        {
            int impact = 0;
            int linkImpact = GetImpactOfLinks(value);
            // A link score of 3 is the cap, so the image scan is skipped.
            if (linkImpact >= 3)
            {
                return 3;
            }

            if (linkImpact > impact)
            {
                impact = linkImpact;
            }

            int srcImpact = GetImpactOfSrc(value);
            if (srcImpact > impact)
            {
                impact = srcImpact;
            }

            return impact;
        }

        /// <summary>
        /// Scans every img match and returns 3 as soon as one target reaches 3; otherwise it
        /// returns the highest score seen, or 0 when there are no matches.
        /// </summary>
        private int GetImpactOfSrc(string value)
        {
            int max = 0;
            MatchCollection matches = _imgSrcPattern.Matches(value);
            for (int i = 0; i < matches.Count; i++)
            {
                Match m = matches[i];
                if (m.Groups.Count > 1)
                {
                    Group group = m.Groups[1];
                    if (group != null)
                    {
                        int suspiciousScore = CalculateTargetSuspiciousScore(group.Value);
                        if (suspiciousScore >= 3)
                        {
                            return 3;
                        }
                        else if (suspiciousScore > max)
                        {
                            max = suspiciousScore;
                        }
                    }
                }
            }

            return max;
        }

        /// <summary>
        /// Same loop as GetImpactOfSrc, applied to anchor href targets.
        /// </summary>
        private int GetImpactOfLinks(string value)
        {
            int max = 0;
            MatchCollection matches = _linkTargetPattern.Matches(value);
            for (int i = 0; i < matches.Count; i++)
            {
                Match m = matches[i];
                if (m.Groups.Count > 1)
                {
                    Group group = m.Groups[1];
                    if (group != null)
                    {
                        int suspiciousScore = CalculateTargetSuspiciousScore(group.Value);
                        if (suspiciousScore >= 3)
                        {
                            return 3;
                        }
                        else if (suspiciousScore > max)
                        {
                            max = suspiciousScore;
                        }
                    }
                }
            }

            return max;
        }

        /// <summary>
        /// Keeps a running tally of how suspicious an <b>a</b> or <b>src</b> tag seems to be.
        /// </summary>
        /// <param name="target">
        /// The HREF (a) or SRC (img) attribute.
        /// </param>
        /// <returns>
        /// 3 or more for definitely suspicious, 2 for very suspicious, and 1 for slightly suspicious.
        /// </returns>
        private static int CalculateTargetSuspiciousScore(string target)
        {
            if (string.IsNullOrEmpty(target))
            {
                return 0;
            }

            // Remove any whitespace before checking the scheme.
            target = _whitespace.Replace(target, string.Empty).TrimStart('\'');
            // The "javascript" and "livescript" tests are plain prefix checks, so no colon is
            // required.
            if (target.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || target.StartsWith("javascript", StringComparison.OrdinalIgnoreCase) || target.StartsWith("livescript", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            // Obfuscated URLs are definitely suspicious
            if (_htmlEncodedPattern.IsMatch(target) || _htmlHexEncodedPattern.IsMatch(target))
            {
                return 3;
            }

            int score = 0;
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                score++;
            }

            // URL Encoding
            if (_urlEncodedPattern.Matches(target).Count > 4)
            {
                score += 2;
            }

            // IP addresses
            if (_ipAddressPattern.IsMatch(target))
            {
                score += 2;
            }
            else if (_numericAddress.IsMatch(target))
            {
                // nonstandard "dotless" domains e.g. http://150151824/Evil.html
                score += 2;
            }

            return score;
        }
    }
}
