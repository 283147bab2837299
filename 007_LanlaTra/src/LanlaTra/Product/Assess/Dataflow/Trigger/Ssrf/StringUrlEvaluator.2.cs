/*
 * Decides whether a string reaching an SSRF trigger is a dangerous URL. A regex splits the URL
 * into scheme and authority, and each part's character span is scanned for a tag boundary that is
 * Untrusted and carries none of the pattern's disallowed tags. A hit counts only when the scheme
 * or host differs from the current request's, read from per-thread request data. Non-strings,
 * strings without a URL, and regex timeouts all return false.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Ssrf
{
    public class StringUrlEvaluator : ISsrfUrlEvaluator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("StringUrlEvaluator");
        private readonly IThreadDataContainer _threadDataContainer;
        /// <summary>
        /// Group 1 is the scheme, taken from the fixed list and matched case-insensitively. Group 2
        /// is everything up to the first slash or question mark, so any port or user info stays in
        /// the host. The pattern is unanchored, so a URL embedded mid-string still matches. The
        /// five-second timeout bounds each match.
        /// </summary>
        private static readonly Regex _urlRegex = new Regex(@"(http|https|ftp|sftp|telnet|gopher|rtsp|rtsps|ssh|svn):\/\/([^\/?]+)(\/?[^?]*)(\?.*)?", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(5));

        public StringUrlEvaluator(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges)
        {
            return url is string urlStr && EvaluateStringUrl(pattern, urlStr, tagRanges);
        }

        private bool EvaluateStringUrl(ObjectPattern pattern, string url, TagRanges tagRanges)
        {
            // Same-origin is checked only after taint is found, so a tainted URL pointing back at
            // the current request's host and protocol is not reported.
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
            protocol = host = null;
            try
            {
                var match = _urlRegex.Match(url);
                if (!match.Success)
                {
                    return false;
                }
                if (match.Groups.Count < 3)
                {
                    return false;
                }

                var protocolGroup = match.Groups[1];
                protocol = protocolGroup.Value;

                var hostGroup = match.Groups[2];
                host = hostGroup.Value;

                var start = protocolGroup.Index;
                var stop = start + protocolGroup.Length + 1;

                // If the scheme is tainted, the host is never examined.
                if (EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop))
                {
                    return true;
                }

                start = hostGroup.Index;
                // Continuing the example, the host "a.com" sits at index 7 with length 5, so stop
                // is 13.
                stop = start + hostGroup.Length + 1;
                return EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop);
            }
            catch (RegexMatchTimeoutException exception)
            {
                // A timeout is logged and treated as not dangerous.
                var timeoutError = string.Format("URL Regex timed out for input length with {0} after timespan {1}", exception.Input.Length, exception.MatchTimeout); 
                Logger.Warn(exception, timeoutError); 
                Logger.Warn("Input value: " + exception.Input);
                return false;
            }
        }

        private bool EvaluateTagRangeRequirementsForRange(ObjectPattern pattern, TagRanges tagRanges, int start, int stop)
        {
            var boundaries = tagRanges.GetRangeBoundaries();
            for (var i = 0; i < boundaries.Count; i++)
            {
                var boundary = boundaries[i];
                var currentBoundary = boundary;

                // Boundaries outside the span are skipped.
                if (currentBoundary >= stop || currentBoundary < start)
                {
                    continue;
                }

                var tags = tagRanges.GetTagsAtBoundary(boundary);

                // Only boundaries carrying the Untrusted tag can make the span dangerous.
                if (tags == null || !tags.Contains(Common.Policy.Dataflow.EventTag.Untrusted))
                {
                    continue;
                }

                // Returns on the first untrusted boundary that has none of the pattern's
                // disallowed tags. If a disallowed tag is present, the scan moves on to the next
                // boundary.
                if (!pattern.MatchesAnyDisallowedTags(tags))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsUrlForCurrentRequest(string protocol, string host)
        {
            // With no request on this thread, the URL cannot be shown to be same-origin, so it
            // stays dangerous.
            var requestData = _threadDataContainer.ThreadData.Request;
            if (requestData != null)
            {
                // When no Host header exists, FirstOrDefault yields a pair whose Value is null,
                // and this method returns false.
                var hostHeader = requestData.Headers.FirstOrDefault(h => string.Equals(h.Key, "host", StringComparison.OrdinalIgnoreCase));
                if (hostHeader.Value != null && hostHeader.Value.Count > 0)
                {
                    // Only the first Host header value is compared. Both host and protocol must
                    // match, ignoring case, and the host here may still include a port.
                    if (!string.Equals(hostHeader.Value[0], host, StringComparison.OrdinalIgnoreCase) || !string.Equals(requestData.Protocol, protocol, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    Logger.Debug(() => "Determined that URL was for the same protocol and host as the current request.");
                    return true;
                }
                return false;
            }
            return false;
        }
    }
}
