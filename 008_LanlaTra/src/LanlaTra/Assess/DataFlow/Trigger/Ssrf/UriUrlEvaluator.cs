using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using NLog;
using System;
using System.Linq;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf
{
    /// <summary>
    /// Utility class with methods to determine if System.Uri-based URLs
    /// are dangerous based on the Object contexts that they touched.
    /// </summary>
    public class UriUrlEvaluator : ISsrfUrlEvaluator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("UriUrlEvaluator");

        private readonly IRequestContext _requestContext;

        public UriUrlEvaluator(IRequestContext requestContext)
        {
            _requestContext = requestContext;
        }

        /// <summary>
        /// Evaluates a provided System.Uri against the provided Object context, returning true if found to be dangerous.
        /// </summary>
        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges)
        {
            // Only System.Uri values are evaluated; anything else, including null, is reported
            // safe.
            return url is Uri uri && EvaluateUriUrl(pattern, uri, tagRanges);
        }

        private bool EvaluateUriUrl(ObjectPattern pattern, Uri uri, TagRanges tagRanges)
        {
            var isProtocolOrHostDangerous = IsProtocolOrHostDangerous(pattern, uri, tagRanges);
            if (isProtocolOrHostDangerous && !IsUrlForCurrentRequest(uri))
            {
                Logger.Debug(() => "Detected an unsafe URL.");
                return true;
            }
            return false;
        }

        private bool IsProtocolOrHostDangerous(ObjectPattern pattern, Uri uri, TagRanges tagRanges)
        {
            // Scheme and Host throw on a relative Uri, so such a Uri is reported safe before
            // either is read.
            if (!uri.IsAbsoluteUri)
            {
                return false;
            }

            var protocol = uri.Scheme;
            var host = uri.Host;

            // if both protocol and host are null or empty, the uri is invalid so we can return safely here.
            if (string.IsNullOrEmpty(protocol) && string.IsNullOrEmpty(host))
            {
                return false;
            }

            // Offsets assume the tracked text starts with the scheme. The range takes one position
            // past it, the ':': "http" gives [0, 5).
            var start = 0;
            var end = protocol.Length + 1;
            
            // first we check the entire scheme for disallowed tags
            if (EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, end))
            {
                return true;
            }

            // then the host
            start += protocol.Length + Uri.SchemeDelimiter.Length;
            end = start + host.Length + 1;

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
            var boundaries = tagRanges.GetRangeBoundaries();

            for (var i = 0; i < boundaries.Count; i++)
            {
                var boundary = boundaries[i];
                if (boundary < start || boundary >= stop)
                {
                    continue;
                }
                var tags = tagRanges.GetTagsAtBoundary(boundary);
                if (tags == null || !tags.Contains("UNTRUSTED"))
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

        /// <summary>
        /// Uri.Host carries no port, so only a Host header without one can match. With no current
        /// request the URL stays dangerous.
        /// </summary>
        private bool IsUrlForCurrentRequest(Uri uri)
        {
            var currRequest = _requestContext.Current;
            if (currRequest != null)
            {
                var hostHeader = currRequest.Headers.FirstOrDefault(h => string.Equals(h.Key, "host", StringComparison.OrdinalIgnoreCase));
                if (hostHeader.Value != null && hostHeader.Value.Count != 0 && string.Equals(hostHeader.Value[0], uri.Host, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(currRequest.Protocol, uri.Scheme, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Debug(() => "Determined that URL was for the same protocol and host as the current request.");
                    return true;
                }
            }
            return false;
        }
    }
}
