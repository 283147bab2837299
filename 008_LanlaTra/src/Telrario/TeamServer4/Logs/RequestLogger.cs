using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using Telrario.TeamServer4.Requests;

namespace Telrario.TeamServer4.Logs
{
    /**
     * Logging for the teamserver
     * logRequestInfo must be called first given the time constraints for these operations.
     * Then logResponse can be called to log the error information. Will only be logged if
     * the logAdapter's configured logger has the appropriate security log level configured
     * */
    public class RequestLogger
    {

        private readonly ITeamServerRequestLog logAdapter;
        private readonly HttpClient client;
        private bool hasLoggedRequestInfo;
        private readonly bool logRequestBody;

        /// <summary>
        /// Construction time is taken as the request start, so the logger should be created just
        /// before sending.
        /// </summary>
        private readonly DateTime start;

        public RequestLogger(ITeamServerRequestLog logAdapter, HttpClient httpClient, IConfiguration config)
        {
            this.logAdapter = logAdapter;
            this.client = httpClient;
            logRequestBody = config.GetBoolValue("agent.dotnet.debug.log_failed_teamserver_request_bodies");
            start = DateTime.Now;
        }

        /// <summary>
        /// Logs the full request up front when expected responses are logged. Unlike the failure
        /// path, the body is never redacted here.
        /// </summary>
        public void LogRequestInfo(HttpRequestMessage httpRequest, byte[] requestBody)
        {
            if (logAdapter.ShouldLogExpectedResponses)
            {
                var sb = new StringBuilder();

                sb = RequestWriterHelper.AppendRequestInfo(sb, httpRequest, client);
                if (requestBody != null)
                {
                    sb
                        .AppendLine()   // There is supposed to be an empty line after the headers
                        .AppendLine(Encoding.UTF8.GetString(requestBody));
                }

                // log the requestBody
                logAdapter.LogExpectedResponse(sb.ToString());

                // Stops LogResponse from writing the same request a second time.
                hasLoggedRequestInfo = true;
            }
        }

        public void LogResponse(TeamServerBaseRequest request, HttpRequestMessage httpRequest, byte[] requestBody, HttpResponseMessage httpResponse, TeamServerResponse result)
        {
            var elapsed = (DateTime.Now - start).TotalMilliseconds;

            // A response counts as passed only when both the parsed status and the HTTP outcome
            // agree.
            var isSuccessfulResponse =
                (result.Status == ResponseStatus.Success || result.Status == ResponseStatus.AppArchived)
                && IsRequestConsideredSuccessful(httpRequest, httpResponse);

            if (!isSuccessfulResponse)
            {
                // The request is written here only if LogRequestInfo did not write it already.
                if (logAdapter.ShouldLogUnexpectedResponses && !hasLoggedRequestInfo)
                {
                    var builder = RequestWriterHelper.AppendRequestInfo(new StringBuilder(), httpRequest, client);

                    if (requestBody != null)
                    {
                        builder.AppendLine();   // There is supposed to be an empty line after the headers

                        // The body appears only when the debug setting is on; otherwise a
                        // placeholder keeps the layout the same.
                        if (logRequestBody)
                        {
                            builder.AppendLine(Encoding.UTF8.GetString(requestBody));
                        }
                        else
                        {
                            builder.AppendLine("<redacted>");
                        }
                    }

                    // log the requestBody
                    logAdapter.LogUnexpectedResponse(builder.ToString());
                }
            }

            this.LogResponse(httpRequest, httpResponse, isSuccessfulResponse, (int)elapsed, HttpUtil.HasBase64EncodingHeader(httpRequest.Headers));
        }

        private void LogResponse(HttpRequestMessage request, HttpResponseMessage httpResponse, bool passed, int elapsedMs, bool base64Encoded)
        {
            var uri = request.RequestUri.ToString();
            // Response bodies are skipped for engine downloads and server activity calls, which
            // are binary or large and frequent.
            var logResponseContent = !uri.Contains("/Telrario/s/api/engine/download/dotnet");
            var shouldLogExpected = logAdapter.ShouldLogExpectedResponses;
            var shouldLogUnexpected = logAdapter.ShouldLogUnexpectedResponses;
            var isServerActivity = uri.Contains("/Telrario/api/ng/servers/") || uri.Contains("/Telrario/api/ng/activity/server");
            logResponseContent = logResponseContent && !isServerActivity;
            var shouldLogFailure = shouldLogUnexpected && !passed;

            // Returns without logging unless expected responses are logged, or the call failed and
            // failures are logged.
            if (!shouldLogExpected && !shouldLogFailure)
            {
                return;
            }

            var message = $"Response ({elapsedMs} ms): ";

            var sb = new StringBuilder();

            // Log each header along with it's associated value
            RequestWriterHelper
                .AppendResponseInfo(
                    sb.AppendLine().AppendLine(message).AppendLine(),
                    httpResponse,
                    base64Encoded,
                    logResponseContent)
                .AppendLine()
                .AppendLine()
                .Append("-----------------------------------------------------------------------------------------");

            // When expected responses are logged, failures also go to that log instead of the
            // unexpected log.
            if (shouldLogExpected)
            {
                sb.Insert(0, "Telrario connection." + Environment.NewLine);

                logAdapter.LogExpectedResponse(sb.ToString());
            }
            else
            {
                sb.Insert(0, "Error response when connecting to Telrario for path:" + request.RequestUri.PathAndQuery + Environment.NewLine);

                logAdapter.LogUnexpectedResponse(sb.ToString());
            }
        }

        /// <summary>
        /// Some non-2xx codes count as success here so that normal outcomes are not logged as
        /// errors.
        /// </summary>
        public static bool IsRequestConsideredSuccessful(HttpRequestMessage request, HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            var path = request.RequestUri?.PathAndQuery;

            // handle specific unsuccessful responses that indicate a "successful" handling
            // to avoid unnecessary logging when the status code doesn't indicate a "successful" 200-level response

            // conflict (already exists) during app create is a success if he expected behavior is update
            if (response.StatusCode == HttpStatusCode.Conflict && path == "/Telrario/api/ng/applications/create")
            {
                return true;
            }

            // "not modified" response means it does not need updated and is "successful" considering the caching logic
            // Except the policy polling does not utilize the caching mechanism, so it should fail with this
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                // A null path counts as success here, so the next check cannot dereference it.
                if (string.IsNullOrEmpty(path) || path != "/Telrario/api/ng/activity/server")
                {
                    return true;
                }
            }

            // "not modified" response means it does not need updated and is "successful" considering the caching logic
            // Except the dotnet core agent does not utilize the caching mechanism for rewrites
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                // This runs only for 304 on the activity path, so path is non-null here.
                if (path.StartsWith("/Telrario/s/api/dotnet/newer/"))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static class RequestWriterHelper
    {
        /// <summary>
        /// These identity headers may hold base64 text and are shown decoded after the raw headers.
        /// </summary>
        private static readonly string[] redactedHeaders = new[]
                                                           {
                                                               "Server-Type",
                                                               "Server-Path",
                                                               "Server-Name",
                                                               "Application-Name",
                                                               "Application-Path",
                                                               "Application-Version"
                                                           };

        public static StringBuilder AppendRequestInfo(this StringBuilder sb, HttpRequestMessage httpRequest, HttpClient httpClient)
        {
            // Relative request URIs are resolved against the client's base address; an absolute
            // URI is used as it is.
            var rawUrl = (httpRequest.RequestUri?.IsAbsoluteUri == true
                ? httpRequest.RequestUri
                : new Uri(httpClient.BaseAddress, httpRequest.RequestUri)).ToString();

            sb.AppendLine($"{httpRequest.Method} {rawUrl} HTTP/{httpRequest.Version} ");
            // Default, request and content headers are all listed; content headers are skipped
            // when there is no content.
            foreach (var header in httpClient.DefaultRequestHeaders.Concat(httpRequest.Headers).Concat(httpRequest.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>>()).ToList())
            {
                if (IsSensitiveHeader(header.Key))
                {
                    sb.Append(header.Key).AppendLine(": <redacted>");
                }
                else
                {
                    sb.Append(header.Key).Append(": ").AppendLine(string.Join(", ", header.Value));
                }
            }

            // log decoded values for headers that actually contain base64 encoded data
            if (HttpUtil.HasBase64EncodingHeader(httpRequest.Headers))
            {
                LogDecodedHeaders(sb, httpRequest.Headers);
            }

            return sb;
        }

        public static StringBuilder AppendResponseInfo(this StringBuilder sb, HttpResponseMessage httpResponse, bool base64Encoded, bool logResponseContent = true)
        {
            sb
                .Append($"{(int)httpResponse.StatusCode} - {httpResponse.ReasonPhrase}")
                .AppendLine();

            foreach (var header in httpResponse.Headers)
            {
                sb
                    .Append(header.Key + ": ")
                    .AppendLine(string.Join(", ", header.Value));
            }

            // log decoded values for headers that actually contain base64 encoded data
            if (HttpUtil.HasBase64EncodingHeader(httpResponse.Headers))
            {
                LogDecodedHeaders(sb, httpResponse.Headers);
            }

            if (!logResponseContent)
            {
                return sb;
            }

            // Blocks on the content read, so it must not run on a context where it could deadlock.
            var responseContent = httpResponse?.Content?.ReadAsStringAsync()?.Result;

            if (string.IsNullOrEmpty(responseContent))
            {
                return sb;
            }

            sb
                .AppendLine() // There is supposed to be an empty line after the headers
                .AppendLine(responseContent);

            return sb;
        }

        private static bool IsSensitiveHeader(string key)
        {
            // Only these two header names are hidden; the comparison ignores case.
            return key.Equals("Authorization", StringComparison.InvariantCultureIgnoreCase)
                || key.Equals("API-Key", StringComparison.InvariantCultureIgnoreCase);
        }

        private static void LogDecodedHeaders(StringBuilder sb, System.Net.Http.Headers.HttpHeaders header)
        {
            // The header name match is case-sensitive, unlike IsSensitiveHeader.
            var decodedValues = header.Where(x => redactedHeaders.Contains(x.Key)).ToList();
            if (!decodedValues.Any())
            {
                return;
            }

            sb
                .AppendLine()   // There is supposed to be an empty line after the headers
                .AppendLine("Base64 Encoded Headers:");

            foreach (var kvp in decodedValues)
            {
                sb.Append(kvp.Key).Append(": ");
                // Each value is shown as "decoded -> raw".
                var list = kvp.Value.Select(x => EncodingUtil.Base64Decode(x) + " -> " + x);
                sb.AppendLine(string.Join(", ", list));
            }
        }
    }
}
