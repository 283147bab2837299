using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Ssrf
{
    /// <summary>
    /// Flags a string URL when its scheme or host carries untrusted data without a disallowed tag,
    /// unless it targets the current request's own host and scheme.
    /// </summary>
    public class StringUrlEvaluator : ISsrfUrlEvaluator
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("StringUrlEvaluator");
        /// <summary>
        /// Group 1 is the scheme and group 2 the authority up to the first slash or question mark,
        /// so any port or user info stays inside the host group. Matching stops after five seconds.
        /// </summary>
        private static readonly Regex _urlRegex =
            new Regex(@"(http|https|ftp|sftp|telnet|gopher|rtsp|rtsps|ssh|svn):\/\/([^\/?]+)(\/?[^?]*)(\?.*)?", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(5));
        private readonly IThreadDataContainer _threadDataContainer;

        public StringUrlEvaluator(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        /// <summary>
        /// Anything that is not a string is never flagged here; other URL types need their own
        /// evaluator.
        /// </summary>
        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges) =>
            url is string urlString && EvaluateStringUrl(pattern, urlString, tagRanges);

        private bool EvaluateStringUrl(ObjectPattern pattern, string url, TagRanges tagRanges)
        {
            // Order matters: the taint check fills protocol and host, which the same-request check
            // then compares.
            if (IsProtocolOrHostDangerous(pattern, url, tagRanges, out string protocol, out string host) &&
                !IsUrlForCurrentRequest(protocol, host))
            {
                Logger.Debug(() => "Detected an unsafe URL.");

                return true;
            }

            return false;
        }

        private bool IsProtocolOrHostDangerous(ObjectPattern pattern, string url, TagRanges tagRanges, out string protocol, out string host)
        {
            // The out values stay null when parsing fails, and the same-request check is then
            // skipped by short-circuit.
            protocol = null;
            host = null;
            Match match;
            try
            {
                match = _urlRegex.Match(url);
            }
            catch (RegexMatchTimeoutException ex)
            {
                // A timeout is logged and treated as not dangerous, so a pathological URL never
                // fails the traced call.
                var timeoutMessage = $"URL Regex timed out for input length with {ex.Input.Length} after timespan {ex.MatchTimeout}";
                Logger.Warn(ex, timeoutMessage);
                Logger.Warn("Input value: " + ex.Input);
                return false;
            }

            // Bail out if regex doesn't succeed in finding all the URL pieces that we expect.
            if (!match.Success)
            {
                return false;
            }

            // A successful match always has the two required groups, so this only guards against a
            // changed pattern.
            if (match.Groups.Count < 3)
            {
                return false;
            }

            var protocolGroup = match.Groups[1];
            protocol = protocolGroup.Value;
            Group hostGroup = match.Groups[2];
            host = hostGroup.Value;

            // Check for tainted protocol.
            var start = protocolGroup.Index;
            var stop = start + protocolGroup.Length + 1;
            //  The URL scheme (aka "protocol") is terminated by a colon, so we consider the colon to be part of the tainted range for the protocol.
            if (EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop))
            {
                return true;
            }

            // Check for tainted host.
            start = hostGroup.Index;
            // Stop ends at the host, so a boundary on the '/' or '?' after it (an untrusted path
            // or query) does not count.
            stop = start + hostGroup.Length;

            return EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop);
        }

        /// <summary>
        /// Examines the given tag ranges to determine if the given index portion of the
        /// string is tainted and lacks the disallowed tags for the given object pattern.
        /// </summary>       
        private bool EvaluateTagRangeRequirementsForRange(ObjectPattern pattern, TagRanges tagRanges, int start, int stop)
        {
            // Only boundaries inside [start, stop) are looked at; a range that starts before start
            // and runs across the span is not seen here.
            List<int> boundaries = tagRanges.GetRangeBoundaries();
            for (int i = 0; i < boundaries.Count; i++)
            {
                var boundary = boundaries[i];
                if (boundary < start)
                {
                    continue;
                }

                if (boundary >= stop)
                {
                    continue;
                }

                var tags = tagRanges.GetTagsAtBoundary(boundary);
                if (tags == null ||
                    // Bail out if tag is not Untrusted
                    !tags.Contains(Common.Policy.Dataflow.EventTag.Untrusted))
                {
                    continue;
                }

                // The first untrusted boundary with no disallowed tag decides; later boundaries
                // are not checked.
                if (!pattern.MatchesAnyDisallowedTags(tags))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when the Host header's first value and the request protocol both match,
        /// ignoring case.
        /// </summary>
        private bool IsUrlForCurrentRequest(string protocol, string host)
        {
            // ASP.Net MVC <=5.2.7 has a bug where the ThreadData Request property gets
            // re-used, though marked available for aggregation.  If this gets null we should
            // move on without processing.
            var requestData = _threadDataContainer.ThreadData.Request;
            if (requestData == null)
            {
                return false;
            }

            // With no Host header, FirstOrDefault gives a default pair whose Value is null, which
            // the next check handles.
            var hostHeader = requestData.Headers.FirstOrDefault(h => string.Equals(h.Key, "host", StringComparison.OrdinalIgnoreCase));
            if (hostHeader.Value == null ||
                hostHeader.Value.Count == 0)
            {
                return false;
            }

            // The Host header may hold a port, and the host group keeps any port too, so both must
            // agree on it.
            if (!string.Equals(hostHeader.Value[0], host, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(requestData.Protocol, protocol, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Logger.Debug(() => "Determined that URL was for the same protocol and host as the current request.");
            return true;
        }
    }
}
