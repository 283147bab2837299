using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Logs;
using NLog;
using Telrario.TeamServer.Utilities;

namespace Telrario.TeamServer.RestEase
{
    /// <summary>
    /// A handler that desensitizes and logs requests and responses
    /// </summary>
    public class RequestLoggingHandler : DelegatingHandler
    {
        private static readonly ILogger CommunicationLogger = NLogManager.CreateLogger("WellKnown.Communication");
        private static readonly CorrelationIdGenerator CorrelationIdGenerator = new CorrelationIdGenerator();

        /// <summary>
        /// Constructor
        /// </summary>
        public RequestLoggingHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
            InnerHandler = innerHandler;
        }

        /// <summary>
        /// Warms up the code paths used while rendering log entries
        /// </summary>
        [PreJit]
        public static void PreJit()
        {
            var byteArrayContent = new ByteArrayContent(new byte[0]);
            byteArrayContent.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            byteArrayContent.ReadAsStringAsync().GetAwaiter().GetResult();
            default(DateTimeOffset).ToString(); // DateTimeOffset
        }

        /// <inheritdoc />
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            CorrelationId lastId = CorrelationIdContext.Current;
            var startTime = DateTimeOffset.Now;
            var correlationId = CorrelationIdGenerator.Next();

            // Levels are read once, so the request and response halves follow the same decision.
            bool suppressRenderingBody = !CommunicationLogger.IsTraceEnabled;
            bool suppressDebugString = !CommunicationLogger.IsDebugEnabled;

            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream))
            {
                // The request is logged before sending, so it appears even if the send throws. In
                // that case no response entry follows.
                if (!suppressDebugString)
                {
                    await RenderRequest(writer, request, suppressRenderingBody, startTime, lastId);
                    // Every line gets the arrow and id, plus one trailing bare prefix. This lets
                    // request and response lines be matched by id.
                    string requestLog = await TakeStringAndPrefix(stream, $"-> {correlationId}   ");
                    CommunicationLogger.Debug(requestLog);
                }
                // Times only the inner handler, so log rendering is excluded from the duration.
                var requestStopwatch = Stopwatch.StartNew();
                var response = await base.SendAsync(request, cancellationToken);
                var requestDuration = requestStopwatch.Elapsed;
                requestStopwatch.Stop();

                // Counts as errors: any 5xx, 301, and any 4xx except 404 and 409. For example, 400
                // and 301 are errors, while 404, 409 and 302 are not.
                bool isError = (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.MovedPermanently
                    || response.StatusCode == HttpStatusCode.MovedPermanently || (int)response.StatusCode >= 400
                    && (int)response.StatusCode < 500 && response.StatusCode != HttpStatusCode.NotFound && response.StatusCode != HttpStatusCode.Conflict;

                if (!suppressDebugString)
                {
                    await RenderResponse(writer, response, suppressRenderingBody, requestDuration);
                    string responseLog = await TakeStringAndPrefix(stream, $"<- {correlationId}   ");

                    if (isError)
                    {
                        CommunicationLogger.Warn(responseLog);
                    }
                    else
                    {
                        CommunicationLogger.Debug(responseLog);
                    }

                }

                // With Debug off, nothing has been rendered yet. A failed call is rendered
                // afterwards, both sides as warnings. NLog's Trace sits below Debug, so bodies
                // stay suppressed here.
                if (isError && suppressDebugString)
                {
                    await RenderRequest(writer, request, suppressRenderingBody, startTime, lastId);
                    string requestLog = await TakeStringAndPrefix(stream, $"-> {correlationId}   ");
                    CommunicationLogger.Warn(requestLog);
                    await RenderResponse(writer, response, suppressRenderingBody, requestDuration);
                    string responseLog = await TakeStringAndPrefix(stream, $"<- {correlationId}   ");
                    CommunicationLogger.Warn(responseLog);
                }

                return response;
            }
        }

        private static async Task RenderRequest(StreamWriter writer, HttpRequestMessage requestMessage, bool suppressRenderingBody, DateTimeOffset startTime, CorrelationId lastId)
        {
            var wrapper = new SynchronousChainableStreamWriterWrapper(writer);
            wrapper.Append("Request (Start time: ").Append(startTime.ToString()).Append(", Correlation Id: ")
                .Append(lastId?.ToString()).Append(")")
            .AppendLine()
            .Append(requestMessage.Method.ToString()).Append(" ").Append(requestMessage.RequestUri.ToString())
                .Append(" HTTP/").Append(requestMessage.Version.ToString())
            .AppendLine()
            .AppendLine();

            var headers = requestMessage.Headers;
            // Content headers are held apart from request headers. Merging them includes
            // Content-Type and Content-Length, and null content adds none.
            var headersAndContentHeaders = headers.Concat(requestMessage.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>());
            foreach (var header in headersAndContentHeaders)
            {
                if (IsRequestSensitiveHeader(header.Key))
                {
                    wrapper.Append(header.Key).Append(": <redacted>").AppendLine();
                }
                else
                {
                    wrapper.Append(header.Key).Append(": ").AppendAndJoin(", ", header.Value).AppendLine();
                }
            }

            if (requestMessage.Content != null && !suppressRenderingBody)
            {
                wrapper.AppendLine();
                string contentType = requestMessage.Content.Headers?.ContentType?.MediaType;
                // Only JSON bodies are written out; any other type is shown by size only.
                if (string.Equals(contentType, "application/json", StringComparison.OrdinalIgnoreCase))
                {
                    var content = await requestMessage.Content.ReadAsByteArrayAsync();
                    wrapper.Append(content).AppendLine();
                }
                else
                {
                    // An unknown Content-Length is shown as 0 bytes.
                    long size = requestMessage.Content.Headers?.ContentLength ?? 0;
                    wrapper.Append("<binary (").Append(size).Append(" bytes)>").AppendLine();
                }
            }

            // Flushes so the StreamWriter's buffered characters reach the MemoryStream before
            // TakeStringAndPrefix reads it.
            await writer.FlushAsync();
        }

        private static async Task RenderResponse(StreamWriter writer,
            HttpResponseMessage responseMessage, bool suppressRenderingBody, TimeSpan requestDuration)
        {
            var wrapper = new SynchronousChainableStreamWriterWrapper(writer);
            wrapper.Append("Response (").Append(requestDuration.TotalMilliseconds).Append("ms)").AppendLine()
                .AppendLine()
                .Append("HTTP/").Append(responseMessage.Version.ToString()).Append(" ").Append(((int)responseMessage.StatusCode).ToString())
                    .Append(" ").Append(responseMessage.ReasonPhrase)
                    .AppendLine();

            var headers = responseMessage.Headers;
            foreach (var header in headers)
            {
                wrapper.Append(header.Key).Append(": ").AppendAndJoin(", ", header.Value).AppendLine();
            }

            if (responseMessage.Content != null && !suppressRenderingBody)
            {
                wrapper.AppendLine();
                string contentType = responseMessage.Content.Headers.ContentType?.MediaType;
                if (string.Equals(contentType, "application/json", StringComparison.OrdinalIgnoreCase))
                {
                    string string_content = await responseMessage.Content.ReadAsStringAsync();
                    wrapper.AppendLine(string_content);
                }
                else
                {
                    long content_length = responseMessage.Content.Headers.ContentLength ?? 0;
                    wrapper.Append("<binary (").Append(content_length).Append(" bytes)>").AppendLine();
                }
            }

            // Flushes for the same reason as in RenderRequest; unflushed text would be missing
            // from the entry.
            await writer.FlushAsync();
        }

        /// <summary>
        /// Matching ignores case, and only request headers pass through this check.
        /// </summary>
        private static bool IsRequestSensitiveHeader(string header)
        {
            return header.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                || header.Equals("API-Key", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<string> TakeStringAndPrefix(Stream stream, string prefix)
        {
            // The reader leaves the stream open because the same MemoryStream is reused for the
            // response entry.
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, false, 1024, true))
            {
                // The writer leaves the position at the end, so reading must restart from the
                // beginning.
                stream.Seek(0, SeekOrigin.Begin);
                var builder = new System.Text.StringBuilder();
                while (!reader.EndOfStream)
                {
                    string nextLine = await reader.ReadLineAsync();
                    builder.Append(prefix).AppendLine(nextLine);
                }

                builder.Append(prefix);
                // Empties the shared buffer so the next entry starts blank. Without this, the
                // response entry would repeat the request text already logged.
                stream.SetLength(0);

                return builder.ToString();
            }
        }
    }
}
