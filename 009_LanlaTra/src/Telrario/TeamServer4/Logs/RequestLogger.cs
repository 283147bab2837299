/*
 * Logs TeamServer HTTP exchanges through an ITeamServerRequestLog adapter, which decides whether
 * expected and unexpected responses are wanted. LogRequestInfo may write the request before it is
 * sent. LogResponse later computes the elapsed time, classifies the outcome and writes the request
 * on failure if it was not already written. It then writes the response and emits a
 * TeamServerMessage metric. The start time and the already-logged flag live on the instance and
 * are shared between the two calls.
 */
using System;
using System.Net;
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

        private readonly bool _logFailedTeamServerRequestBodies;
        /// <summary>
        /// Set at construction, and LogResponse measures from here, so the reported time covers
        /// everything since this logger was created, not just the network call.
        /// </summary>
        private readonly DateTime _startTime;
        /// <summary>
        /// Set by LogRequestInfo so that LogResponse does not write the same request a second time
        /// on failure.
        /// </summary>
        private bool _expectedResponseLogged;

        public RequestLogger(ITeamServerRequestLog logAdapter, HttpClient httpClient, IConfiguration config)
        {
            _logAdapter = logAdapter;
            _httpClient = httpClient;
            // When false, LogResponse replaces failed-request bodies with <redacted>.
            // LogRequestInfo ignores this flag and writes the body in full.
            _logFailedTeamServerRequestBodies = config.GetBoolValue("agent.dotnet.debug.log_failed_teamserver_request_bodies");
            _startTime = DateTime.Now;
        }

        public void LogRequestInfo(HttpRequestMessage httpRequest, byte[] requestBody)
        {
            if (_logAdapter.ShouldLogExpectedResponses)
            {
                var sb = new StringBuilder();
                sb.AppendRequestInfo(httpRequest, _httpClient);

                // A null body, as with a request that has no content, leaves only the request line
                // and headers.
                if (requestBody != null)
                {
                    sb.AppendLine()
                        .AppendLine(Encoding.UTF8.GetString(requestBody));
                }
                _logAdapter.LogExpectedResponse(sb.ToString());
                _expectedResponseLogged = true;
            }
        }

        public void LogResponse(TeamServerBaseRequest request, HttpRequestMessage httpRequest, byte[] requestBody, HttpResponseMessage httpResponse, TeamServerResponse result)
        {
            var elapsed = DateTime.Now - _startTime;
            // Truncates to whole milliseconds, so 1234.9 ms is reported as 1234.
            var resTime = (int)elapsed.TotalMilliseconds;
            // Both checks must pass: the parsed result must be Success or AppArchived, and the
            // HTTP exchange must count as successful. A 200 response with a failed result status
            // is still treated as unsuccessful.
            var isSuccessfulRequest = (result.Status == ResponseStatus.Success || result.Status == ResponseStatus.AppArchived) &&
                                      IsRequestConsideredSuccessful(httpRequest, httpResponse);
            if ((!isSuccessfulRequest) && _logAdapter.ShouldLogUnexpectedResponses)
            {
                // If LogRequestInfo already wrote the request, it is not repeated here.
                if (!_expectedResponseLogged)
                {
                    var sb = new StringBuilder().AppendRequestInfo(httpRequest, _httpClient);
                    if (requestBody != null)
                    {
                        sb.AppendLine();
                        if (_logFailedTeamServerRequestBodies)
                        {
                            sb.AppendLine(Encoding.UTF8.GetString(requestBody));
                        }
                        else
                        {
                            sb.AppendLine("<redacted>");
                        }
                    }
                    _logAdapter.LogUnexpectedResponse(sb.ToString());
                }
            }

            // Always called, because LogMessage decides for itself whether anything is written.
            LogMessage(httpRequest, httpResponse, isSuccessfulRequest, resTime, httpRequest.Headers.HasBase64EncodingHeader());

            // Emitted for every response regardless of outcome. Application may be null here, so
            // an empty app name is sent in that case.
            MetricsUtil.LogMetric(
                                  metricName: "TeamServerMessage",
                                  privateMetricValue: request.GetType().Name,
                                  appName: request.Application?.AppName ?? string.Empty,
                                  additionalMetricValueName: "time",
                                  additionalMetricValue: resTime.ToString());
        }

        private void LogMessage(HttpRequestMessage httpRequest, HttpResponseMessage httpResponse, bool isSuccessfulRequest, int resTime, bool base64Encoded)
        {
            // This is the full URI string, including scheme and host when the URI is absolute. The
            // substring checks below therefore match on any host.
            var path = httpRequest.RequestUri.ToString();
            var pathAndQuery = path;
            // Bodies from the engine download endpoint and from the server and server-activity
            // endpoints are never included, even with expected logging on. Their status and
            // headers still are.
            var shouldLogExpected = !pathAndQuery.Contains("/Telrario/s/api/engine/download/dotnet");
            var logResponseContent = _logAdapter.ShouldLogExpectedResponses;
            var logUnexpectedResponses = _logAdapter.ShouldLogUnexpectedResponses;
            var isAppRegistrationOrServerActivity = pathAndQuery.Contains("/Telrario/api/ng/servers/") ||
                                                    pathAndQuery.Contains("/Telrario/api/ng/activity/server");
            shouldLogExpected = shouldLogExpected && !isAppRegistrationOrServerActivity;

            // Nothing is written unless expected logging is on, or unexpected logging is on and
            // the request failed.
            if (!logResponseContent && !(logUnexpectedResponses && !isSuccessfulRequest))
            {
                return;
            }

            var sb = new StringBuilder();

            sb.AppendLine()
                .AppendLine($"Response ({resTime} ms): ")
                .AppendLine()
                .AppendResponseInfo(
                                    httpResponse: httpResponse,
                                    base64Encoded: base64Encoded,
                                    logResponseContent: shouldLogExpected
                                   );

            sb.AppendLine()
                .AppendLine()
                .Append("-----------------------------------------------------------------------------------------");
            // With expected logging on, even a failed response goes to the expected log rather
            // than the unexpected one.
            if (logResponseContent)
            {
                sb.Insert(0,
                          "TeamServer connection." + Environment.NewLine);
                _logAdapter.LogExpectedResponse(sb.ToString());
            }
            else
            {
                sb.Insert(0,
                          "Error response when connecting to TeamServer for path:" + httpRequest.RequestUri.PathAndQuery +
                          Environment.NewLine);
                _logAdapter.LogUnexpectedResponse(sb.ToString());
            }
        }

        /// <summary>
        /// Any 2xx status succeeds. Two other cases are also accepted: 409 Conflict on application
        /// create, and 304 Not Modified on server activity. Paths are compared exactly, so any
        /// query string prevents the match.
        /// </summary>
        public static bool IsRequestConsideredSuccessful(HttpRequestMessage request, HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            // A null RequestUri gives a null path, which matches neither special case.
            var pathAndQuery = request.RequestUri?.PathAndQuery;

            if (response.StatusCode == HttpStatusCode.Conflict && pathAndQuery == "/Telrario/api/ng/applications/create")
            {
                return true;
            }

            if (response.StatusCode == HttpStatusCode.NotModified && pathAndQuery == "/Telrario/api/ng/activity/server")
            {
                return true;
            }

            return false;
        }
    }
}
