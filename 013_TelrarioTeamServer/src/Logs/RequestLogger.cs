/*
 * Logs team server request and response pairs through an ITeamServerRequestLog adapter, and
 * decides for each call whether it counted as successful. One instance covers one request. The
 * constructor captures the start time for the elapsed milliseconds. LogRequestInfo may write the
 * request up front and set a flag, which LogResponse then uses so the request is not written
 * twice. On the failure path, request bodies are written only when a configuration flag allows it,
 * and otherwise a placeholder is written. Formatting is delegated to the StringBuilder extensions
 * in RequestWriterHelper.
 */
using System;
using System.Net.Http;
using System.Text;
using DalteNo.Configurations;
using DalteNo.ExceptionHandling;
using DalteNo.Utilities;
using Telrario.TeamServer.Requests;

namespace Telrario.TeamServer.Logs
{
    public class RequestLogger
    {
        private readonly ITeamServerRequestLog _logAdapter;
        private readonly HttpClient _httpClient;
        private readonly bool _bodiesShouldBeLogged;
        /// <summary>
        /// Elapsed time in LogResponse is measured from this moment, so it includes any delay
        /// between constructing the logger and receiving the response.
        /// </summary>
        private readonly DateTime _startTime;
        /// <summary>
        /// Set only by LogRequestInfo; it stops the failure path in LogResponse from repeating a
        /// request that was already written.
        /// </summary>
        private bool _wasRequestLogged;

        public RequestLogger(ITeamServerRequestLog logAdapter, HttpClient httpClient, IConfiguration config)
        {
            _logAdapter = logAdapter;
            _httpClient = httpClient;
            _bodiesShouldBeLogged = config.GetBoolValue("agent.dotnet.debug.log_failed_teamserver_request_bodies");
            _startTime = DateTime.Now;
        }

        public void LogRequestInfo(HttpRequestMessage httpRequest, byte[] requestBody)
        {
            if (_logAdapter.ShouldLogExpectedResponses)
            {
                var sb = new StringBuilder();

                sb.AppendRequestInfo(httpRequest, _httpClient);

                if (requestBody != null)
                {
                    // Unlike the failure path in LogResponse, this path writes the body decoded as
                    // UTF-8 without checking the redaction flag.
                    sb.AppendLine().AppendLine(Encoding.UTF8.GetString(requestBody));
                }

                _logAdapter.LogExpectedResponse(sb.ToString());
                _wasRequestLogged = true;
            }
        }

        public void LogResponse(
            TeamServerBaseRequest request,
            HttpRequestMessage httpRequest,
            byte[] requestBody,
            HttpResponseMessage httpResponse,
            TeamServerResponse result)
        {
            var elapsedTimeMs = (int)(DateTime.Now - _startTime).TotalMilliseconds;

            // A call counts as successful only when the parsed status is Success or AppArchived
            // and the HTTP status passes IsRequestConsideredSuccessful; for example, Success with
            // a 500 status counts as a failure.
            var wasCallSuccessful = (result.Status == ResponseStatus.Success || result.Status == ResponseStatus.AppArchived )
                                    && IsRequestConsideredSuccessful(httpRequest, httpResponse);

            if (!wasCallSuccessful
                    && _logAdapter.ShouldLogUnexpectedResponses 
                    && !_wasRequestLogged)
            {
                var sb = new StringBuilder().AppendRequestInfo(httpRequest, _httpClient);

                if (requestBody != null)
                {
                    // Add empty line to properly format sent request body
                    sb.AppendLine();

                    if (_bodiesShouldBeLogged)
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

            // The response is handed on whether or not the request was logged; the private
            // overload decides which channel, if any, receives it.
            LogResponse(
                httpRequest, httpResponse, wasCallSuccessful,
                elapsedTimeMs, httpRequest.Headers.HasBase64EncodingHeader());
        }

        private void LogResponse(
            HttpRequestMessage httpRequest, HttpResponseMessage responseMessage,
            bool wasCallSuccessful, int elapsedTime,
            bool base64Encoded)
        {
            var requestUri = httpRequest.RequestUri.ToString();
            // Response bodies are left out for the engine download path and, below, for the
            // server-node update paths, while status and headers are still written.
            var logResponseContent = !requestUri.Contains("/Telrario/s/api/engine/download/dotnet");
            var shouldLogExpectedResponse = _logAdapter.ShouldLogExpectedResponses;
            var shouldLogUnexpectedResponse = _logAdapter.ShouldLogUnexpectedResponses;

            var isAppServerUpdate = requestUri.Contains("/Telrario/api/ng/servers/")
                                    || requestUri.Contains("/Telrario/api/ng/activity/server");  // Ignore updates of server node.

            logResponseContent = logResponseContent && !isAppServerUpdate;

            var isResponseUnexpected = shouldLogUnexpectedResponse && !wasCallSuccessful;

            // Nothing is written when expected logging is off and the call either succeeded or
            // unexpected logging is also off.
            if (!shouldLogExpectedResponse && !isResponseUnexpected)
            {
                return;
            }

            var builder = new StringBuilder();
            builder
                .AppendLine()
                .AppendLine(string.Format("Response ({0} ms): ", elapsedTime))
                .AppendLine()
                .AppendResponseInfo(responseMessage, base64Encoded, logResponseContent)
                .AppendLine()
                .AppendLine().Append("-----------------------------------------------------------------------------------------");

            // With expected logging on, even a failed response goes to the expected channel with
            // the generic prefix; the unexpected channel with the path prefix is used only when
            // expected logging is off.
            if (shouldLogExpectedResponse)
            {
                builder.Insert(0, "Telrario connection." + Environment.NewLine);
                _logAdapter.LogExpectedResponse(builder.ToString());
            }
            else
            {
                builder.Insert(0, "Error response when connecting to Telrario for path:" + httpRequest.RequestUri.PathAndQuery + Environment.NewLine);
                _logAdapter.LogUnexpectedResponse(builder.ToString());
            }
        }

        /// <summary>
        /// Any 2xx status counts as success. Beyond that, two cases are accepted by exact path: a
        /// 409 on the application create path, and a 304 on the server activity path or on any path
        /// under the dotnet newer prefix. Every other status returns false.
        /// </summary>
        public static bool IsRequestConsideredSuccessful(HttpRequestMessage request, HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            // A null RequestUri leaves pathAndQuery null, which matches none of the checks below
            // and falls through to false.
            var pathAndQuery = request.RequestUri?.PathAndQuery;

            if ((int)response.StatusCode == 409
                && pathAndQuery == "/Telrario/api/ng/applications/create")
            {
                return true;
            }

            if (response.StatusCode == System.Net.HttpStatusCode.NotModified 
                && !string.IsNullOrEmpty(pathAndQuery))
            {
                if (pathAndQuery == "/Telrario/api/ng/activity/server")
                {
                    return true;
                }
                else if(pathAndQuery.StartsWith("/Telrario/s/api/dotnet/newer/"))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
