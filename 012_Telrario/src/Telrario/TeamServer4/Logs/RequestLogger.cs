/*
 * Logs the requests sent to, and responses received from, the remote server, along with a timing
 * metric, for one logger instance. LogRequestInfo writes the request up front when expected
 * responses are wanted; LogResponse later decides success, writes the request on failure only if
 * it was not already written, then writes the response and records elapsed time. Bodies of failed
 * requests are redacted unless a debug setting allows them. RequestWriterHelper does the actual
 * text formatting.
 */
using System;
using System.Net.Http;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using Telrario.TeamServer4.Requests;

namespace Telrario.TeamServer4.Logs
{
    public class RequestLogger
    {
        private readonly ITeamServerRequestLog _logAdapter;
        private readonly HttpClient _httpClient;
        private readonly bool _bodiesShouldBeLogged;
        /// <summary>
        /// Timing starts when this logger is constructed, so elapsed times include everything done
        /// between construction and LogResponse.
        /// </summary>
        private readonly DateTime _startTime;

        /// <summary>
        /// Set by LogRequestInfo so LogResponse does not write the same request a second time.
        /// </summary>
        private bool _wasRequestLogged;

        public RequestLogger(ITeamServerRequestLog logAdapter, HttpClient httpClient, IConfiguration config)
        {
            _logAdapter = logAdapter;
            _httpClient = httpClient;
            // Only affects the failure path; LogRequestInfo writes the body unredacted whenever
            // expected responses are logged.
            _bodiesShouldBeLogged = config.GetBoolValue("agent.dotnet.debug.log_failed_teamserver_request_bodies");
            _startTime = DateTime.Now;
        }

        /// <summary>
        /// Call before sending; it only marks the request as logged when the expected-response log
        /// is active.
        /// </summary>
        public void LogRequestInfo(HttpRequestMessage httpRequest, byte[] requestBody)
        {
            if (_logAdapter.ShouldLogExpectedResponses)
            {
                var sb = new StringBuilder();
                sb.AppendRequestInfo(httpRequest, _httpClient);
                if (requestBody != null)
                {
                    sb.AppendLine().AppendLine(Encoding.UTF8.GetString(requestBody));
                }

                _logAdapter.LogExpectedResponse(sb.ToString());

                _wasRequestLogged = true;
            }
        }

        public void LogResponse(TeamServerBaseRequest request, HttpRequestMessage httpRequest, byte[] requestBody, HttpResponseMessage httpResponse,
            TeamServerResponse result)
        {
            // Wall-clock milliseconds since construction, truncated to int.
            var elapsedMilliseconds = (int)(DateTime.Now - _startTime).TotalMilliseconds;

            // Both the parsed status and the HTTP code must agree, so a Success status with an
            // unexpected error code still counts as a failure.
            var wasCallSuccessful = (result.Status == ResponseStatus.Success || result.Status == ResponseStatus.AppArchived) &&
                                    IsRequestConsideredSuccessful(httpRequest, httpResponse);
            if (!wasCallSuccessful && _logAdapter.ShouldLogUnexpectedResponses && !_wasRequestLogged)
            {
                var sb = new StringBuilder();
                sb.AppendRequestInfo(httpRequest, _httpClient);

                if (requestBody != null)
                {
                    sb.AppendLine();
                    // Example: a failed call with a 20-byte body writes "<redacted>" unless the
                    // debug body setting is true.
                    if (_bodiesShouldBeLogged == false)
                    {
                        sb.AppendLine("<redacted>");
                    }
                    else
                    {
                        sb.AppendLine(Encoding.UTF8.GetString(requestBody));
                    }
                }

                _logAdapter.LogUnexpectedResponse(sb.ToString());
            }


            var base64Encoded = HttpUtil.HasBase64EncodingHeader(httpRequest.Headers);
            // Runs even when the call succeeded; the private overload decides whether anything is
            // written.
            LogResponse(httpRequest, httpResponse, wasCallSuccessful, elapsedMilliseconds, base64Encoded);

            // The application may be null, so the metric falls back to an empty name.
            MetricsUtil.LogMetric("TeamServerMessage", request.GetType().Name, request.Application?.AppName ?? string.Empty,
                "time", elapsedMilliseconds.ToString());
        }

        private void LogResponse(HttpRequestMessage httpRequest, HttpResponseMessage responseMessage, bool wasCallSuccessful, int elapsedTime,
            bool base64Encoded)
        {
            var path = httpRequest.RequestUri.ToString();
            // We do not want to log download responses because it will flood the logging with the bytes of the response.
            var shouldLogBody = !path.Contains("/Telrario/s/api/engine/download/dotnet");
            var wantsExpected = _logAdapter.ShouldLogExpectedResponses;
            var wantsUnexpected = _logAdapter.ShouldLogUnexpectedResponses;
            // heartbeat responses are not logged with their bodies
            var isHeartbeat = path.Contains("/Telrario/api/ng/servers/") || path.Contains("/Telrario/api/ng/activity/server");
            shouldLogBody = shouldLogBody && !isHeartbeat;

            var hasError = wantsUnexpected && !wasCallSuccessful;

            // Nothing is built when neither log would receive it, so successful calls cost nothing
            // while only unexpected responses are wanted.
            if (!wantsExpected && !hasError)
            {
                // don't do the work if there is no listener for the logging message.
                return;
            }

            var sb = new StringBuilder();

            sb.AppendLine().AppendLine($"Response ({elapsedTime} ms): ").AppendLine()
                .AppendResponseInfo(responseMessage, base64Encoded, shouldLogBody).AppendLine().AppendLine()
                .Append("-----------------------------------------------------------------------------------------");

            // When expected responses are wanted, failures also go to the expected log under the
            // generic heading, not to the unexpected log.
            if (wantsExpected)
            {
                sb.Insert(0, $"Telrario connection.{Environment.NewLine}");
                _logAdapter.LogExpectedResponse(sb.ToString());
            }
            else
            {
                sb.Insert(0, "Error response when connecting to Telrario for path:" + httpRequest.RequestUri.PathAndQuery + Environment.NewLine);
                _logAdapter.LogUnexpectedResponse(sb.ToString());
            }
        }

        /// <summary>
        /// Certain unsuccessful status codes are expected and are not treated as errors:
        /// a 409 when creating an application, and a 304 (not modified) for the server
        /// activity update and the version check.
        /// </summary>
        public static bool IsRequestConsideredSuccessful(HttpRequestMessage request, HttpResponseMessage response)
        {
            // Examples: 200 on any path is true; 409 on "/Telrario/api/ng/applications/create" is
            // true but 409 elsewhere is false; 304 on "/Telrario/s/api/dotnet/newer/1.2" is true.
            if (response.IsSuccessStatusCode)
            {
                return true;
            }
            // check for the special cases
            var url = request.RequestUri?.PathAndQuery;
            // The URL must match exactly, so a query string on the create path makes a 409 count
            // as failure.
            if ((int)response.StatusCode == 409 && "/Telrario/api/ng/applications/create" == url)
            {
                return true;
            }
            if ((int)response.StatusCode == 304) // NOT MODIFIED
            {
                // Guards the StartsWith call below, which would fail on a null URL.
                if (string.IsNullOrEmpty(url))
                {
                    return false;
                }
                if ("/Telrario/api/ng/activity/server" == url)
                {
                    return true;
                }
                if(url.StartsWith("/Telrario/s/api/dotnet/newer/"))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
