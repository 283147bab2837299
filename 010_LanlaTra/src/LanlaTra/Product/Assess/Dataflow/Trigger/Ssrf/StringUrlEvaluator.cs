namespace LanlaTra.Product.Assess.Dataflow.Trigger.Ssrf
{
    using System.Linq;
    using System.Text.RegularExpressions;
    using DalteNo.Logs;
    using LanlaTra.Instrumentation.Policy.Dataflow;

    using NLog;

    using LanlaTra.Model.Http;
    using LanlaTra.Model.Trace;

    using DalteNo.Policy.Dataflow;
    using ObjectPattern = LanlaTra.Instrumentation.Policy.Dataflow.ObjectPattern;

    /// <inheritdoc />
    /// <summary>
    /// Evaluates URLs represented as <see cref="T:System.String" />.
    /// </summary>
    public class StringUrlEvaluator : ISsrfUrlEvaluator
    {
        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(StringUrlEvaluator));

        /// <summary>
        /// This gets our best guess at what a URL looks like when we see it in a string.
        /// </summary>
        private static readonly Regex _urlRegex = new Regex(
            @"(http|https|ftp|sftp|telnet|gopher|rtsp|rtsps|ssh|svn):\/\/([^\/?]+)(\/?[^?]*)(\?.*)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled,
            System.TimeSpan.FromSeconds(5));

        /// <summary>
        /// Provide an <see cref="IThreadDataContainer"/> because this evaluator needs access to the request
        /// to determine the current HTTP request.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;

        /// <inheritdoc />
        public StringUrlEvaluator(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        /// <inheritdoc />
        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges)
        {
            // Check to see if we're passed a string url. If not, return because we have no business evaluating it.
            if (!(url is string urlString))
            {
                // Non-string values are left to other evaluators, so returning false here means
                // "not judged", not "judged safe".
                return false;
            }

            return EvaluateStringUrl(pattern, urlString, tagRanges);
        }

        /// <summary>
        /// Evaluates the provided string url to see if it meets the definition of SSRF.
        /// </summary>
        /// <param name="pattern">The pattern on the event we ran across.</param>
        /// <param name="url">The potential string url.</param>
        /// <param name="tagRanges">The for <see cref="url"/></param>
        /// <returns> A bool value representing whether the provided string url is dangerous (<see langword="true"/>)
        /// or not (<see langword="false"/>)</returns>
        /// <see href="https://www.owasp.org/index.php/Server-Side_Request_Forgery_Prevention_Cheat_Sheet">
        /// OWASP Page for SSRF.
        /// </see>
        private bool EvaluateStringUrl(ObjectPattern pattern, string url, TagRanges tagRanges)
        {
            // A URL is only reported when its scheme or host carries untrusted data and it also
            // points away from the current request; both conditions must hold.
            if (!IsProtocolOrHostDangerous(pattern, url, tagRanges, out string protocol, out string host))
            {
                return false;
            }

            // We check if the HOST is the same as the requesting host. If it is different, it is deemed dangerous.
            if (IsUrlForCurrentRequest(protocol, host))
            {
                // Same scheme and host as the incoming request counts as a self-call and is not
                // reported, even when those parts are untrusted.
                return false;
            }
            Logger.Debug("Detected an unsafe URL.");
            return true;
        }

        /// <summary>
        /// Evaluates a provided string url to see if either the attached protocol (e.g. http) or host
        /// indicate that it is a potentially dangerous url.
        /// </summary>
        /// <param name="pattern">The pattern on the event we ran across.</param>
        /// <param name="url">The url to evaluate.</param>
        /// <param name="protocol">An out param for the protocol that is scraped from the url. Null if one can't be scraped.</param>
        /// <param name="host">An out param for the host that is scraped from the url. Null if one can't be scraped.</param>
        /// <param name="tagRanges">The for <see cref="url"/></param>
        /// <returns>A bool indicating whether or not the protocol and host for a string url are dangerous.</returns>
        private bool IsProtocolOrHostDangerous(
            ObjectPattern pattern,
            string url,
            TagRanges tagRanges,
            out string protocol,
            out string host)
        {
            protocol = null;
            host = null;

            Match urlMatch;
            try
            {
                // The regex has a five second timeout, so an overlong or pathological input raises
                // RegexMatchTimeoutException instead of hanging the request thread.
                urlMatch = _urlRegex.Match(url);
            }
            catch (RegexMatchTimeoutException e)
            {
                var message = $"URL Regex timed out for input length with {e.Input.Length} after timespan {e.MatchTimeout}";
                Logger.Warn(e, message);
                // The full input is logged here, so anything carried in the URL can end up in the
                // warning log.
                Logger.Warn("Input value: " + e.Input);
                // A timed-out match is treated as not dangerous, so nothing is reported for that
                // URL.
                return false;
            }
            if (!urlMatch.Success)
            {
                return false;
            }

            // With groups 1 and 2 both mandatory in the pattern, a successful match always has at
            // least three groups; this guard never rejects a successful match.
            if (urlMatch.Groups.Count < 3)
            {
                return false;
            }

            var protocolGroup = urlMatch.Groups[1];
            var hostGroup = urlMatch.Groups[2];

            // Group 1 is the scheme without "://" and group 2 is everything up to the first '/' or
            // '?', so any port or user info stays in the host value.
            protocol = protocolGroup.Value;
            host = hostGroup.Value;

            int start = protocolGroup.Index;
            int stop = start + protocolGroup.Length + 1;

            // The scheme is checked before the host, and the first untrusted part found decides
            // the result.
            if (EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop))
            {
                return true;
            }

            start = hostGroup.Index;
            stop = start + hostGroup.Length;

            if (EvaluateTagRangeRequirementsForRange(pattern, tagRanges, start, stop))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Evaluates whether a tag range for a specific range of a string match the requirements for a rule.
        /// </summary>
        /// <param name="pattern">The pattern on the event we ran across.</param>
        /// <param name="tagRanges">The for interested entity</param>
        /// <param name="start">The start of the range.</param>
        /// <param name="stop">The end of the range.</param>
        /// <returns>Whether or not the tag range for the given range matches the requirement.</returns>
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
                // Only boundaries inside [start, stop) are considered. A tag range that starts
                // before the window and runs across it is not seen, because its boundary lies
                // outside.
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
                // A boundary counts only when it is untrusted and carries none of the pattern's
                // disallowed tags. A disallowed tag, such as a sanitizer mark, suppresses the
                // finding for that boundary.
                if (!pattern.MatchesAnyDisallowedTags(tags))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Evaluates whether or not this url is for the same host and
        /// protocol (e.g. http) as the current request.
        /// </summary>
        /// <param name="protocol">The protocol this url is requesting (e.g. https)</param>
        /// <param name="host">The host this url is requesting.</param>
        /// <returns>Whether or not the the url matches the protocol and host of the request.</returns>
        private bool IsUrlForCurrentRequest(string protocol, string host)
        {
            // Check to see if the protocol is the same as the current request
            RequestData tempRequest = _threadDataContainer.ThreadData.Request;
            // The loop body runs at most once; every path returns or breaks, so it only serves as
            // a block to exit early.
            while (true)
            {
                if (tempRequest is null)
                {
                    // With no current request there is nothing to compare against, so the URL is
                    // treated as foreign and reported.
                    return false;
                }

                // Only the first Host header value is compared. It may include a port, so it
                // matches only when the URL host carries the same port text.
                var hostHeader = tempRequest.Headers.FirstOrDefault(h => string.Equals(h.Key, "host", System.StringComparison.OrdinalIgnoreCase));
                if (hostHeader.Value is null || hostHeader.Value.Count == 0)
                {
                    // A request without a Host header never counts as the same server.
                    return false;
                }

                // Check to see if the host is the same as the current request.
                if (!string.Equals(hostHeader.Value[0], host, System.StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                // The host must match before the protocol is checked; a same host with a different
                // scheme is still reported.
                if (string.Equals(tempRequest.Protocol, protocol, System.StringComparison.OrdinalIgnoreCase))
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
