namespace LanlaTra.Product.Assess.Dataflow.Trigger.Ssrf
{
    using System;
    using System.Linq;
    using DalteNo.Logs;
    using LanlaTra.Instrumentation.Policy.Dataflow;
    using NLog;
    using LanlaTra.Model.Http;
    using LanlaTra.Model.Trace;

    using DalteNo.Policy.Dataflow;
    using ObjectPattern = LanlaTra.Instrumentation.Policy.Dataflow.ObjectPattern;

    /// <inheritdoc />
    /// <summary>
    /// Evaluates URLs represented as <see cref="T:System.Uri" />.
    /// </summary>
    public class UriUrlEvaluator : ISsrfUrlEvaluator
    {
        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(UriUrlEvaluator));

        /// <summary>
        /// Provide an <see cref="IThreadDataContainer"/> because this evaluator needs access to the request
        /// to determine the current HTTP request.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;

        /// <inheritdoc />
        public UriUrlEvaluator(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        /// <inheritdoc />
        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges)
        {
            // Check to see if we're passed a Uri explicitly. If not, return because we have no business evaluating it.
            if (!(url is Uri uri))
                return false;

            // Only System.Uri instances are judged here; other types return false without being
            // evaluated.
            return EvaluateUriUrl(pattern, uri, tagRanges);
        }

        /// <summary>
        /// Evaluates the provided <see cref="System.Uri"/> url to see if it meets the definition of SSRF.
        /// </summary>
        /// <param name="pattern">The pattern on the event we ran across.</param>
        /// <param name="url">The potential string url.</param>
        /// <param name="tagRanges">The for <see cref="url"/></param>
        /// <returns>A bool value representing whether the provided <see cref="System.Uri"/> url is dangerous (<see langword="true"/>) or not (<see langword="false"/>)</returns>
        private bool EvaluateUriUrl(ObjectPattern pattern, Uri url, TagRanges tagRanges)
        {
            // Check if the scheme or host are dangerous.
            if (!IsProtocolOrHostDangerous(pattern, url, tagRanges))
            {
                return false;
            }

            // We check if the HOST is the same as the requesting host. If it is different, it is deemed dangerous.
            if (IsUrlForCurrentRequest(url))
            {
                return false;
            }
            Logger.Debug("Detected an unsafe URL.");
            return true;
        }

        private bool IsProtocolOrHostDangerous(ObjectPattern pattern, Uri uri, TagRanges tagRanges)
        {
            // Relative Uris have no scheme or host, and reading Scheme or Host would throw, so
            // they are rejected first.
            if (!uri.IsAbsoluteUri) {
                return false;
            }

            string protocol = uri.Scheme;
            string host = uri.Host;

            // If both are null or empty, return false because nothing else in this rule applies.
            if (string.IsNullOrEmpty(protocol) && string.IsNullOrEmpty(host))
                return false;

            // The scheme is assumed to start at offset 0 of the tagged string. This is why offsets
            // are computed from the scheme and delimiter lengths rather than read from the Uri's
            // original text.
            int start = 0;
            int stop = protocol.Length + 1;

            if (EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop)) {
                return true;
            }

            start = protocol.Length + Uri.SchemeDelimiter.Length;
            stop = start + host.Length + 1;

            // Check to see if the HOST falls into a category (like Potentially Untrusted) that would cause us to raise a finding.
            return EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop);
        }

        private bool EvaluateTagRangeRequirementsForRange(ObjectPattern pattern, TagRanges tagRanges, int start, int stop)
        {
            // Get a list of all of the ranges for which there are tag boundaries.
            // A tag boundary is simply a point in the string where a new range of tags begins.
            // Normally, there are two boundaries inside the string for strings that are untrusted.
            // The first boundary might be the start of the string, which has a range of tags untrusted.
            // The second is the trusted range from a few characters into string until the end of string, which is trusted.
            // The list of boundaries returned will look something like [0, 4, string.Length].
            System.Collections.Generic.List<int> rangeBoundaries = tagRanges.GetRangeBoundaries();
            for (var i = 0; i < rangeBoundaries.Count; i++) {
                // This is the logic and data specific to this rule. Since this rule is dealing with SSRF, we care specifically about
                // matching untrusted inputs that are still untrusted at the point of invocation within the string url.
                int x = rangeBoundaries[i];
                // Only boundaries falling in [start, stop) are considered; a range beginning
                // earlier and spanning the window is missed.
                if (x < start) {
                    continue;
                }
                if (x >= stop) {
                    continue;
                }
                System.Collections.Generic.HashSet<EventTag> tags = tagRanges.GetTagsAtBoundary(x);
                if (tags is null) {
                    continue;
                }
                if (!tags.Contains(EventTag.Untrusted)) {
                    continue;
                }
                // The boundary is reported only if it is untrusted and none of its tags are
                // disallowed by the pattern.
                if (!pattern.MatchesAnyDisallowedTags(tags)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Evaluates whether or not this url is for the same host and
        /// protocol (e.g. http) as the current request.
        /// </summary>
        /// <param name="uri">The URI that we're checking to see if it is the current request.</param>
        /// <returns>Whether or not the the url matches the protocol and host of the request.</returns>
        private bool IsUrlForCurrentRequest(Uri uri)
        {
            // Check to see if the protocol is the same as the current request
            RequestData tempRequest = _threadDataContainer.ThreadData.Request;
            // A single-pass loop; every branch exits on the first iteration.
            while (true)
            {
                if (tempRequest is null)
                {
                    // With no request on this thread there is nothing to compare, so the URL stays
                    // dangerous.
                    return false;
                }

                // Uri.Host has no port, so a Host header that includes a port never matches and
                // the URL is reported.
                var hostHeader = tempRequest.Headers.FirstOrDefault(h => string.Equals(h.Key, "host", System.StringComparison.OrdinalIgnoreCase));
                if (hostHeader.Value is null || hostHeader.Value.Count == 0)
                {
                    return false;
                }

                // Check to see if the host is the same as the current request.
                if (!string.Equals(hostHeader.Value[0], uri.Host, System.StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                // The scheme is compared only after the host matches; both must match to suppress
                // the finding.
                if (string.Equals(tempRequest.Protocol, uri.Scheme, System.StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Debug("Determined that URL was for the same protocol and host as the current request.");
                    return true;
                }

                break;
            }

            return false;
        }
    }
}
