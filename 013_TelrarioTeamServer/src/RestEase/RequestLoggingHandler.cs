/*
 * An HttpClient pipeline handler that wraps each outgoing request, times the inner send, and
 * writes request and response text to an ITeamServerRequestLog adapter. A new GUID per call tags
 * both entries so they can be paired in the log. With expected logging on, the request is written
 * before sending and the response after. With only unexpected logging on, nothing is written
 * unless the status is outside 2xx, and then both request and response are written afterwards. The
 * body flag is reread whenever ConfigChanged reports its key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.ExceptionHandling;
using Telrario.TeamServer.Logs;
using NLog;

namespace Telrario.TeamServer.RestEase
{
    /// <summary>
    /// A logging handler for tracking sensor API requests using the System.Net.Http.HttpClient.
    /// </summary>
    public class RequestLoggingHandler : DelegatingHandler
    {
        private readonly ITeamServerRequestLog _logAdapter;
        private readonly IConfiguration _config;

        /// <summary>
        /// Controls body redaction on the failure-only path; ConfigChanged updates it, so its value
        /// can change between calls.
        /// </summary>
        private bool _shouldRequestBodiesBeLogged;

        public RequestLoggingHandler(
            HttpMessageHandler innerHandler,
            ITeamServerRequestLog logAdapter,
            IConfiguration config) : base(innerHandler)
        {
            InnerHandler = innerHandler;
            _logAdapter = logAdapter;
            _config = config;
            // The handler subscribes before the first read, so later changes to the body flag are
            // picked up by ConfigChanged.
            _config.ConfigChanged += ConfigChanged;
            _shouldRequestBodiesBeLogged = _config.GetBoolValue(
                "agent.dotnet.debug.log_failed_teamserver_request_bodies");
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var correlationId = Guid.NewGuid();
            // Before sending, the request is written with its body never suppressed, whatever the
            // redaction flag says.
            if (_logAdapter.ShouldLogExpectedResponses)
            {
                _logAdapter.LogExpectedResponse(
                    await BuildRequestLogTextAsync(
                        request, false, correlationId));
            }

            var timer = Stopwatch.StartNew();
            // If the inner handler throws, the exception propagates and no response entry is
            // written.
            var response = await base.SendAsync(request, cancellationToken);
            timer.Stop();

            // The response text is built when expected logging is on, or when unexpected logging
            // is on and the status is outside 2xx.
            if (_logAdapter.ShouldLogExpectedResponses
                || (_logAdapter.ShouldLogUnexpectedResponses
                    && !response.IsSuccessStatusCode))
            {
                var responseLogText = await BuildResponseLogTextAsync(
                    response, false, correlationId, timer.Elapsed);
                if (response.IsSuccessStatusCode)
                {
                    _logAdapter.LogExpectedResponse(responseLogText);
                }
                else
                {
                    // With expected logging on, the request was already written before sending. So
                    // it is written here only in the failure-only case, with the body redacted
                    // unless the flag allows it.
                    if (!_logAdapter.ShouldLogExpectedResponses)
                    {
                        _logAdapter.LogUnexpectedResponse(
                            await BuildRequestLogTextAsync(
                                request, !_shouldRequestBodiesBeLogged, correlationId));
                    }
                    // Failed responses go to the unexpected channel, even when expected logging is
                    // also on.
                    _logAdapter.LogUnexpectedResponse(responseLogText);
                }
            }

            return response;
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // ChangedValueKeys may list other keys; only a change to the body flag triggers a
            // reread.
            if (e.ChangedValueKeys.Contains("agent.dotnet.debug.log_failed_teamserver_request_bodies"))
            {
                _shouldRequestBodiesBeLogged = _config.GetBoolValue(
                    "agent.dotnet.debug.log_failed_teamserver_request_bodies");
            }
        }

        /// <summary>
        /// When suppressBody is true, any body becomes a redaction marker. Otherwise only
        /// application/json content is read as text, and other content is written as a binary
        /// marker without being read.
        /// </summary>
        private static async Task<string> BuildRequestLogTextAsync(
            HttpRequestMessage requestMessage,
            bool suppressBody,
            Guid correlationId)
        {
            var builder = new StringBuilder();

            builder.Append("Request ").Append(correlationId).Append(":").AppendLine();
            builder.Append(requestMessage.Method)
                .Append(" ").Append(requestMessage.RequestUri)
                .Append(" HTTP/").Append(requestMessage.Version)
                .AppendLine();

            var headers = requestMessage.Headers.Concat(requestMessage.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>());

            foreach (var header in headers)
            {
                if (!IsSensitiveHeader(header.Key))
                {
                    builder.Append(header.Key).Append(": ").Append(string.Join(", ", header.Value)).AppendLine();
                }
                else
                {
                    builder.Append(header.Key).AppendLine(": <redacted>");
                }
            }

            if (requestMessage.Content != null)
            {
                // MediaType excludes parameters, so application/json; charset=utf-8 still counts
                // as JSON, while application/problem+json does not.
                var isJsonContent = requestMessage.Content.Headers?.ContentType?.MediaType == "application/json";

                builder.AppendLine();
                if (suppressBody)
                {
                    builder.AppendLine("<redacted>");
                }
                else if (isJsonContent)
                {
                    var result = await requestMessage.Content.ReadAsStringAsync();
                    builder.AppendLine(result);
                }
                else
                {
                    builder.AppendLine("<binary>");
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Unlike requests, response headers are written without masking, and content headers are
        /// not included.
        /// </summary>
        private static async Task<string> BuildResponseLogTextAsync(
            HttpResponseMessage responseMessage,
            bool suppressBody,
            Guid correlationId,
            TimeSpan requestDuration)
        {
            var builder = new StringBuilder();

            // The duration covers only the inner send timed by the stopwatch, not the request
            // logging done before it.
            builder.Append("Response ").Append(correlationId).Append(" (").Append(requestDuration.TotalMilliseconds).Append("ms):").AppendLine();
            builder
                .Append("HTTP/").Append(responseMessage.Version).Append(" ").Append(responseMessage.StatusCode).Append(" ").Append(responseMessage.ReasonPhrase)
                .AppendLine();

            var headers = responseMessage.Headers;
            foreach (var header in headers)
            {
                builder.Append(header.Key).Append(": ").Append(string.Join(", ", header.Value)).AppendLine();
            }

            if (responseMessage.Content != null)
            {
                var isJsonContent = responseMessage.Content.Headers.ContentType?.MediaType == "application/json";

                builder.AppendLine();
                if (suppressBody)
                {
                    builder.AppendLine("<redacted>");
                }
                else if (isJsonContent)
                {
                    var result = await responseMessage.Content.ReadAsStringAsync();
                    builder.AppendLine(result);
                }
                else
                {
                    builder.AppendLine("<binary>");
                }
            }

            return builder.ToString();
        }
        
        private static bool IsSensitiveHeader(string header)
        {
            return header.Equals("Authorization", StringComparison.OrdinalIgnoreCase) 
                   || header.Equals("API-Key", StringComparison.OrdinalIgnoreCase);
        }
    }
}
