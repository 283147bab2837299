using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Ssrf
{
    /// <summary>
    /// Same rules as the string evaluator, but positions are worked out from the Uri's Scheme and
    /// Host, not from a regex.
    /// </summary>
    public class UriUrlEvaluator : ISsrfUrlEvaluator
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("UriUrlEvaluator");
        private readonly IThreadDataContainer _threadDataContainer;

        public UriUrlEvaluator(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges) =>
            url is Uri uri && EvaluateUriUrl(pattern, uri, tagRanges);

        private bool EvaluateUriUrl(ObjectPattern pattern, Uri uri, TagRanges tagRanges)
        {
            if (IsProtocolOrHostDangerous(pattern, uri, tagRanges) && !IsUrlForCurrentRequest(uri))
            {
                Logger.Debug(() => "Detected an unsafe URL.");

                return true;
            }

            return false;
        }

        private bool IsProtocolOrHostDangerous(ObjectPattern pattern, Uri uri, TagRanges tagRanges)
        {
            string protocol, host;
            var start = 0;
            var stop = 0;

            // A relative Uri has no scheme or host to check.
            if (!uri.IsAbsoluteUri)
            {
                return false;
            }

            // Check for tainted protocol.
            protocol = uri.Scheme;
            host = uri.Host;
            // Returns only when both are empty; if just one is empty, its range is still checked.
            if (string.IsNullOrEmpty(protocol) && string.IsNullOrEmpty(host))
            {
                return false;
            }
            stop = protocol.Length + 1;
            // The scheme is terminated by a colon, so the colon is treated as part of the tainted range for the protocol.
            if (EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop))
            {
                return true;
            }

            // Check for tainted host.
            start = protocol.Length + Uri.SchemeDelimiter.Length;
            stop = start + host.Length + 1;

            return EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop);
        }

        /// <summary>
        /// Examines the given tag ranges to determine if the given index portion of the
        /// string is tainted and lacks the disallowed tags for the given object pattern.
        /// </summary>       
        private bool EvaluateTagRangeRequirementsForRange(ObjectPattern pattern, TagRanges tagRanges, int start, int stop)
        {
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

                if (!pattern.MatchesAnyDisallowedTags(tags))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsUrlForCurrentRequest(Uri uri)
        {
            // ASP.Net MVC <=5.2.7 has a bug where the ThreadData Request property gets
            // re-used, though marked available for aggregation.  If this gets null we should
            // move on without processing.
            var requestData = _threadDataContainer.ThreadData.Request;
            if (requestData == null)
            {
                return false;
            }

            var hostHeader = requestData.Headers.FirstOrDefault(h => string.Equals(h.Key, "host", StringComparison.OrdinalIgnoreCase));
            if (hostHeader.Value == null ||
                hostHeader.Value.Count == 0)
            {
                return false;
            }

            // Uri.Host has no port, so a Host header that includes a port never matches here.
            if (!string.Equals(hostHeader.Value[0], uri.Host, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(requestData.Protocol, uri.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Logger.Debug(() => "Determined that URL was for the same protocol and host as the current request.");
            return true;
        }
    }
}
