/*
 * Flags a string URL as SSRF-dangerous when the regex finds a scheme and host and an untrusted,
 * disallowed tag lies inside the scheme or the host. A URL that targets the same protocol and Host
 * header as the current request is exempt. IsUrlDangerous runs the tag check first and the request
 * comparison second. MatchesPatternSchemeAndHost scans the tag boundaries twice, once for the
 * scheme range and once for the host range.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf {
    public class StringUrlEvaluator : ISsrfUrlEvaluator {
        /// <summary>
        /// Group 1 is the scheme, group 2 everything up to the first slash or question mark (so a
        /// port as in a.com:8080 stays in the host), group 3 the path and group 4 the query; the
        /// five-second timeout bounds matching on long input.
        /// </summary>
        private static readonly Regex regex = new Regex("(http|https|ftp|sftp|telnet|gopher|rtsp|rtsps|ssh|svn):\\/\\/([^\\/?]+)(\\/?[^?]*)(\\?.*)?", RegexOptions.Compiled | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(5));

        private readonly IRequestContext requestContext;

        public StringUrlEvaluator(IRequestContext requestContext) {
            this.requestContext = requestContext;
        }

        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges) {
            // Non-string values return false.
            return url is string stringUrl && IsUrlDangerous(pattern, stringUrl, tagRanges);
        }

        private bool IsUrlDangerous(ObjectPattern pattern, string url, TagRanges tagRanges) {
            if (!MatchesPatternSchemeAndHost(pattern, url, tagRanges, out var protocol, out var host)) {
                return false;
            }

            if (RequestMatchesUrlProtocolAndHost(protocol, host)) {
                return false;
            }

            Common.Logs.Logging.LogDebug(() => "StringUrlEvaluator detected an unsafe URL.");
            return true;
        }

        private bool MatchesPatternSchemeAndHost(ObjectPattern pattern, string url, TagRanges tagRanges, out string protocol, out string host) {
            Match match;
            try {
                match = regex.Match(url);
            }
            catch (RegexMatchTimeoutException ex) {
                Common.Logs.Logging.LogWarning(() => $"URL Regex timed out for input:'{ex.Input}' after TimeSpan:{ex.MatchTimeout}");
                protocol = null;
                host = null;
                return false;
            }

            if (!match.Success) {
                protocol = null;
                host = null;
                return false;
            }

            if (match.Groups.Count < 3) {
                protocol = null;
                host = null;
                return false;
            }

            var protocolGroup = match.Groups[1];
            var hostGroup = match.Groups[2];

            protocol = protocolGroup.Value;
            host = hostGroup.Value;

            var startIndex = protocolGroup.Index;
            var endIndex = startIndex + protocolGroup.Length + 1;
            if (MatchesQuerySchemeAndHost(pattern, tagRanges, startIndex, endIndex)) {
                return true;
            }

            startIndex = hostGroup.Index;
            // For a host "a.com" at index 7 the range is 7 through 11, the host alone.
            endIndex = startIndex + hostGroup.Length;
            if (MatchesQuerySchemeAndHost(pattern, tagRanges, startIndex, endIndex)) {
                return true;
            }

            return false;
        }

        private bool MatchesQuerySchemeAndHost(ObjectPattern pattern, TagRanges tagRanges, int startIndex, int endIndex) {
            var boundaryIndexes = tagRanges.GetRangeBoundaries();
            for (var index = 0; index < boundaryIndexes.Count; index++) {
                var boundaryIndex = boundaryIndexes[index];
                // Only boundaries in the half-open range [startIndex, endIndex) are checked, and a
                // boundary counts only when its tags include UNTRUSTED and the pattern reports one
                // of them as disallowed.
                if (boundaryIndex < startIndex || boundaryIndex >= endIndex) {
                    continue;
                }

                var tags = tagRanges.GetTagsAtBoundary(boundaryIndex);
                if (tags == null || !tags.Contains("UNTRUSTED")) {
                    continue;
                }

                if (pattern.MatchesAnyDisallowedTags(tags)) {
                    return true;
                }
            }
            return false;
        }

        private bool RequestMatchesUrlProtocolAndHost(string urlProtocol, string urlHost) {
            var context = requestContext.Current;
            if (context == null) {
                return false;
            }

            // The Host header is found case-insensitively and only its first value is compared; no
            // current request, no header or an empty value means the URL is not exempted.
            var urlHostHeader = context.Headers.FirstOrDefault(x => string.Equals(x.Key, "host", StringComparison.OrdinalIgnoreCase));
            if (urlHostHeader.Value == null || urlHostHeader.Value.Count == 0) {
                return false;
            }

            if (string.Equals(urlHostHeader.Value[0], urlHost, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(context.Protocol, urlProtocol, StringComparison.OrdinalIgnoreCase)) {
                Common.Logs.Logging.LogDebug(() => "StringUrlEvaluator determined that URL was for the same protocol and host as the current request.");
                return true;
            }

            return false;
        }
    }
}
