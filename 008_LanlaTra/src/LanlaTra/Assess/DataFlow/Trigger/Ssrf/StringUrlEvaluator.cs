/*
 * Decides whether a string URL reaching an SSRF trigger is dangerous. A regex splits the URL into
 * scheme and host. The character span of each is checked against the tag ranges, and a span is
 * flagged when it holds an untrusted boundary in whose tags the pattern finds no disallowed tag. A
 * flagged URL is still cleared when its scheme and host match the current request's protocol and
 * Host header.
 */
using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf
{
    /// <summary>
    /// Utility class with methods to determine if String-based URLs
    /// are dangerous based on the Object contexts that they touched.
    /// </summary>
    public class StringUrlEvaluator : ISsrfUrlEvaluator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("StringUrlEvaluator");

        private readonly IRequestContext _requestContext;

        /// <summary>
        /// Group 1 is a scheme from the fixed list, group 2 the host text up to the first slash or
        /// question mark, group 3 the path and group 4 the query. Matching ignores case and gives
        /// up after five seconds.
        /// </summary>
        private static readonly Regex _urlRegex = new Regex(@"(http|https|ftp|sftp|telnet|gopher|rtsp|rtsps|ssh|svn):\/\/([^\/?]+)(\/?[^?]*)(\?.*)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(5));

        public StringUrlEvaluator(IRequestContext requestContext)
        {
            _requestContext = requestContext;
        }

        /// <summary>
        /// Evaluates a provided String URI against the provided Object context, returning true if found to be dangerous.
        /// </summary>
        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges)
        {
            // Any non-string value, including null, is judged not dangerous.
            return url is string urlStr && EvaluateStringUrl(pattern, urlStr, tagRanges);
        }

        private bool EvaluateStringUrl(ObjectPattern pattern, string url, TagRanges tagRanges)
        {
            // The current-request check runs only after a scheme or host span was flagged, so by
            // then protocol and host come from a successful match.
            if (IsProtocolOrHostDangerous(pattern, url, tagRanges, out string protocol, out string host) 
                && !IsUrlForCurrentRequest(protocol, host))
            {
                Logger.Debug(() => "Detected an unsafe URL.");
                return true;
            }
            return false;
        }

        private bool IsProtocolOrHostDangerous(ObjectPattern pattern, string url, TagRanges tagRanges, out string protocol, out string host)
        {
            protocol = null;
            host = null;

            Match match;
            try
            {
                match = _urlRegex.Match(url);
            }
            catch (RegexMatchTimeoutException ex)
            {
                string warning = $"URL Regex timed out for input length with {ex.Input.Length} after timespan {ex.MatchTimeout}";
                Logger.Warn(ex, warning);
                Logger.Warn("Input value: " + ex.Input);
                // A timeout counts as not dangerous and leaves protocol and host null.
                return false;
            }

            if (!match.Success || match.Groups.Count < 3)
            {
                return false;
            }

            var firstGroup = match.Groups[1];
            var secondGroup = match.Groups[2];

            protocol = firstGroup.Value;
            host = secondGroup.Value;

            var start = firstGroup.Index;
            var end = start + firstGroup.Length + 1;

            // first we check the entire scheme for disallowed tags
            if (EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, end))
            {
                return true;
            }

            start = secondGroup.Index;
            // The host range takes no extra position: "a.com" at index 7 gives [7, 12).
            end = start + secondGroup.Length;

            // then try the host alone
            if (EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, end))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Evaluates the provided ObjectPattern against each TagRange in the interval over the provided boundaries.
        /// </summary>
        private bool EvaluateTagRangeRequirementsForRange(ObjectPattern pattern, TagRanges tagRanges, int start, int stop)
        {
            List<int> boundaries = tagRanges.GetRangeBoundaries();

            for (var i = 0; i < boundaries.Count; i++)
            {
                int boundary = boundaries[i];
                // Only boundaries in the half-open span [start, stop) count.
                if (boundary < start || boundary >= stop)
                {
                    continue;
                }
                HashSet<string> tags = tagRanges.GetTagsAtBoundary(boundary);
                if (tags == null || !tags.Contains("UNTRUSTED"))
                {
                    continue;
                }
                // The first boundary whose tags include "UNTRUSTED" and in which the pattern finds
                // no disallowed tag makes the span dangerous.
                if (!pattern.MatchesAnyDisallowedTags(tags))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsUrlForCurrentRequest(string protocol, string host)
        {
            RequestData currRequest = _requestContext.Current;
            if (currRequest != null)
            {
                // With no Host header, FirstOrDefault returns a default pair whose Value is null,
                // and the next check guards against that.
                KeyValuePair<string, List<string>> hostHeader = currRequest.Headers.FirstOrDefault(h => string.Equals(h.Key, "host", StringComparison.OrdinalIgnoreCase));
                // Only the first Host value is compared, and it is compared against the whole
                // regex host group, so any port text must match as well.
                if (hostHeader.Value != null && hostHeader.Value.Count != 0 && string.Equals(hostHeader.Value[0], host, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(currRequest.Protocol, protocol, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Debug(() => "Determined that URL was for the same protocol and host as the current request.");
                    return true;
                }
            }
            return false;
        }
    }
}
