/*
 * Applies the same SSRF decision to Uri objects. The scheme and host come from the Uri instead of
 * a regex, and their character offsets are derived on the assumption that the tagged string begins
 * with the scheme, then "://", then the host. Relative Uris and non-Uri values always return
 * false. As in the string evaluator, danger requires a span that is untrusted and free of
 * disallowed tags, and the target must differ from the current request's host or protocol.
 */
using System;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Ssrf
{
    public class UriUrlEvaluator : ISsrfUrlEvaluator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("UriUrlEvaluator");
        private readonly IThreadDataContainer _threadDataContainer;

        public UriUrlEvaluator(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges)
        {
            return url is Uri uri && EvaluateUriUrl(pattern, uri, tagRanges);
        }

        private bool EvaluateUriUrl(ObjectPattern pattern, Uri uri, TagRanges tagRanges)
        {
            if (IsProtocolOrHostDangerous(pattern, uri, tagRanges)
                && !IsUrlForCurrentRequest(uri))
            {
                Logger.Debug(() => "Detected an unsafe URL.");
                return true;
            }
            return false;
        }

        private bool IsProtocolOrHostDangerous(ObjectPattern pattern, Uri uri, TagRanges tagRanges)
        {
            // A relative Uri has no scheme or host to check.
            if (!uri.IsAbsoluteUri)
            {
                return false;
            }

            var protocol = uri.Scheme;
            var host = uri.Host;

            if (string.IsNullOrEmpty(protocol) && string.IsNullOrEmpty(host))
            {
                return false;
            }

            var start = 0;
            var stop = protocol.Length + 1;
            if (EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop))
            {
                return true;
            }

            // Uri.SchemeDelimiter is "://", so the host starts at 4 + 3 = 7 and stop is 7 + 5 + 1
            // = 13. If the source string had user info before the host, these offsets would not
            // line up with it.
            start = protocol.Length + Uri.SchemeDelimiter.Length;
            stop = start + host.Length + 1;
            return EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop);
        }

        private bool EvaluateTagRangeRequirementsForRange(ObjectPattern pattern, TagRanges tagRanges, int start, int stop)
        {
            var boundaries = tagRanges.GetRangeBoundaries();
            for (var i = 0; i < boundaries.Count; i++)
            {
                var boundary = boundaries[i];
                var currentBoundary = boundary;

                // Only boundaries with start <= boundary < stop are examined.
                if (currentBoundary >= stop || currentBoundary < start)
                {
                    continue;
                }

                var tags = tagRanges.GetTagsAtBoundary(boundary);

                if (tags == null || !tags.Contains(Common.Policy.Dataflow.EventTag.Untrusted))
                {
                    continue;
                }

                // Returns on the first boundary that is Untrusted and has no disallowed tag. A
                // disallowed tag anywhere at that boundary suppresses it.
                if (!pattern.MatchesAnyDisallowedTags(tags))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsUrlForCurrentRequest(Uri uri)
        {
            // With no request data, or no Host header, the Uri is not treated as same-origin.
            var requestData = _threadDataContainer.ThreadData.Request;
            if (requestData != null)
            {
                var hostHeader = requestData.Headers.FirstOrDefault(h => string.Equals(h.Key, "host", StringComparison.OrdinalIgnoreCase));
                if (hostHeader.Value != null && hostHeader.Value.Count > 0)
                {
                    // Uri.Host carries no port, so it is compared without one against the first
                    // Host header value. The request protocol must also equal the Uri scheme,
                    // ignoring case.
                    if (!string.Equals(hostHeader.Value[0], uri.Host, StringComparison.OrdinalIgnoreCase) || !string.Equals(requestData.Protocol, uri.Scheme, StringComparison.OrdinalIgnoreCase))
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
