/*
 * Writes TeamServer HTTP traffic to an ITeamServerRequestLog. Before sending, it writes the
 * request line and headers; afterwards it writes the response status, headers, optional body and
 * elapsed time. RequestLogger stores its construction time, so elapsed time in LogResponse is
 * measured from when the logger was built, not from when the request was sent. All text is
 * assembled through the StringBuilder extensions in RequestWriterHelper, which mask the values of
 * Authorization and API-Key request headers.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using DalteNo.Utilities;
using NordaRel.Requests;
using Telrario.TeamServer.Logs;

namespace NordaRel.Logs
{
    public class RequestLogger
    {
        private readonly ITeamServerRequestLog _logAdapter;
        /// <summary>
        /// Set only in the constructor, so every LogResponse call on the same instance measures
        /// from that one moment.
        /// </summary>
        private DateTime _startTime;

        public RequestLogger(ITeamServerRequestLog logAdapter)
        {
            _logAdapter = logAdapter;
            _startTime = DateTime.Now;
        }

        public void LogRequestInfo(HttpRequestMessage httpRequest, HttpClient httpClient, byte[] requestBody)
        {
            // Request details go only to the expected-response channel and only when it is
            // enabled; a null adapter turns all logging off.
            if (_logAdapter == null || !_logAdapter.ShouldLogExpectedResponses)
            {
                return;
            }
            var sb = new StringBuilder();
            sb.AppendRequestInfo(httpRequest, httpClient);
            // The body is decoded as UTF-8 whatever the content type; a null body leaves just the
            // request line and headers.
            if (requestBody != null)
            {
                sb.AppendLine()
                    .AppendLine(Encoding.UTF8.GetString(requestBody));
            }
            _logAdapter.LogExpectedResponse(sb.ToString());
        }

        public void LogResponse(TeamServerBaseRequest request, HttpRequestMessage httpRequest, HttpResponseMessage responseMessage, TeamServerResponse result)
        {
            if (_logAdapter == null)
            {
                return;
            }
            // The int cast truncates to whole milliseconds, e.g. 152.9 ms becomes 152.
            var timeMsEllapsed = (int)(DateTime.Now - _startTime).TotalMilliseconds;
            var uri = httpRequest.RequestUri.ToString();
            // Status and headers are still written for these endpoints; only the body is left out.
            bool logResponseContent = !uri.Contains("/Telrario/s/api/engine/download/dotnet"); //Do not log the contents of the agent download
            var logAgentConfigResponse = _logAdapter.ShouldLogExpectedResponses;
            var logUnexpectedResponse = _logAdapter.ShouldLogUnexpectedResponses;
            // Together with the download check, the body is omitted for the server and
            // server-activity endpoints as well.
            var shouldNotLogResponseContent = (uri.Contains("/Telrario/api/ng/servers/") || uri.Contains("/Telrario/api/ng/activity/server"));
            logResponseContent = logResponseContent && (!shouldNotLogResponseContent);
            var intStatusCode = (int)responseMessage.StatusCode;
            // A response is unexpected only when unexpected logging is on and either the parsed
            // result is not Success or the HTTP status is 400 or higher, e.g. a 200 whose result
            // failed still counts. Both responseMessage and result are dereferenced, so neither
            // may be null.
            var unexpected = logUnexpectedResponse && (result.Status != ResponseStatus.Success || intStatusCode >= 400);
            if (!(logAgentConfigResponse || unexpected))
            {
                return;
            }
            var sb = new StringBuilder();
            sb.AppendLine()
                .AppendLine($"Response ({timeMsEllapsed} ms): ")
                .AppendLine()
                .AppendResponseInfo(responseMessage, logResponseContent)
                .AppendLine()
                .AppendLine()
                .Append("-----------------------------------------------------------------------------------------");
            // When expected-response logging is on, every response, failures included, goes to the
            // expected channel; the error channel is used only when that flag is off.
            if (logAgentConfigResponse)
            {
                sb.Insert(0, $"TeamServer connection.{Environment.NewLine}");
                _logAdapter.LogExpectedResponse(sb.ToString());
            }
            else
            {
                sb.Insert(0, $"Error response when connecting to TeamServer.{Environment.NewLine}");
                _logAdapter.LogUnexpectedResponse(sb.ToString());
            }
            // Reached only after one of the two log writes, so a metric is recorded exactly when
            // an entry was logged. It is tagged with the request's concrete type name and the
            // application name, or empty when there is none.
            MetricsUtil.LogMetric(
                "TeamServerMessage",
                request.GetType().Name,
                request?.Application?.AppName ?? string.Empty,
                "time",
                timeMsEllapsed.ToString());
        }
    }

    public static class RequestWriterHelper
    {
        public static StringBuilder AppendRequestInfo(this StringBuilder sb, HttpRequestMessage httpRequest, HttpClient httpClient)
        {
            // A relative RequestUri is combined with the client's BaseAddress so the log shows the
            // full destination rather than just the relative path.
            var destination = (httpRequest.RequestUri?.IsAbsoluteUri == true
                ? httpRequest.RequestUri
                : new Uri(httpClient.BaseAddress, httpRequest.RequestUri)).ToString();

            sb.AppendLine($"{httpRequest.Method} {destination} HTTP/{httpRequest.Version} ");

            // Client default headers come first, then request headers, then content headers; a
            // request without content adds no content headers.
            foreach (var header in httpClient.DefaultRequestHeaders
                .Concat(httpRequest.Headers)
                .Concat(httpRequest.Content?.Headers ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>>()))
            {
                if(!IsSensitiveHeader(header.Key))
                {
                    sb.Append(header.Key).Append(": ").AppendLine(string.Join(", ", header.Value));
                }
                else
                {
                    sb.Append(header.Key).AppendLine(": <redacted>");
                }
            }
            return sb;
        }

        /// <summary>
        /// Response headers are written without masking, and content headers are not included; the
        /// body follows only when logResponseContent is true.
        /// </summary>
        public static StringBuilder AppendResponseInfo(this StringBuilder sb, HttpResponseMessage httpResponse, bool logResponseContent = true )
        {
            sb.Append($"{(int)httpResponse.StatusCode} - {httpResponse.ReasonPhrase}")
              .AppendLine();
            
            foreach (var header in httpResponse.Headers)
            {
                sb.Append(header.Key + ": ");
                sb.AppendLine(string.Join(", ", header.Value));
            }

            if (logResponseContent)
            {
                // Blocks on .Result until the body has been read as a string; a null or empty body
                // adds nothing.
                string responseContent = httpResponse?.Content?.ReadAsStringAsync()?.Result;
                if (!string.IsNullOrEmpty(responseContent))
                {
                    sb.AppendLine().AppendLine(responseContent);
                }   
            }
            return sb;
        }

        /// <summary>
        /// Case-insensitive comparison, so "authorization" and "API-KEY" are both masked.
        /// </summary>
        private static bool IsSensitiveHeader(string header)
        {
            return header.Equals("Authorization", StringComparison.InvariantCultureIgnoreCase)
                   || header.Equals("API-Key", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
