/*
 * Builds a RequestData snapshot from an ASP.NET Core HttpRequest, and builds a protect context
 * from the caller's address. CreateFromHttpRequest copies the method, local port, scheme, protocol
 * version, path, query text and every header into case-insensitive dictionaries, then adds the
 * parsed query parameters. When asked to, it also captures the body through a buffered stream and
 * rewinds that stream, so later readers still see the whole body. SetProtectContext turns the
 * remote IP into a string, maps IPv6 loopback to its IPv4 form, and splits X-Forwarded-For before
 * passing both to the factory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules;
using JalveMex.Utilities;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Framework
{
    public class RequestContextHelpersNetCore
    {
        /// <summary>
        /// Used only by SetProtectContext; CreateFromHttpRequest does not touch it.
        /// </summary>
        private readonly IProtectContextFactory _protectContextFactory;

        public RequestContextHelpersNetCore(
             IProtectContextFactory protectContextFactory)
        {
            _protectContextFactory = protectContextFactory;
        }

        public async Task<RequestData> CreateFromHttpRequest(
                HttpRequest httpRequest,
                bool enableRequestBodyReading)
        {
            var method = httpRequest.Method;
            var port = httpRequest.HttpContext.Connection.LocalPort;
            var scheme = httpRequest.Scheme;
            var protocol = GetProtocol(httpRequest);
            var version = LanlaTra.Sensors.RequestContextExtensions.GetVersionFromServerProtocol(protocol);
            var queryString = httpRequest.QueryString;
            // QueryString.Value keeps its leading '?', so "?a=1&b=2" arrives here and becomes
            // "a=1&b=2" below.
            var query = queryString.HasValue ? httpRequest.QueryString.Value : "";

            // Strip the '?' character if exists to normalize parameters with rest of API
            if (query != null && query.StartsWith("?", StringComparison.Ordinal))
            {
                query = query.Remove(0, 1);
            }

            var path = httpRequest.Path;
            // Starts empty and is filled through request.AddParameters once the RequestData
            // exists; ordinal ignore-case keys make "Id" and "id" the same name.
            var parameters = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var extHeaders = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var headers = httpRequest.Headers;

            if (headers?.Count > 0)
            {
                foreach (var headerName in httpRequest.Headers.Keys)
                {
                    // Each header name gets one entry, with all of that header's values copied
                    // into a new list.
                    extHeaders.GetOrAdd(headerName, key => new List<string>(httpRequest.Headers[headerName]));
                }
            }

            var request = new RequestData(
                method,
                port,
                scheme,
                version,
                path,
                query,
                parameters,
                extHeaders);

            // query strings are not automatically parsed, so we grab them here
            if (!string.IsNullOrEmpty(query))
            {
                foreach (var param in httpRequest.Query)
                {
                    // Casting StringValues to string joins repeated keys with commas, so
                    // "?a=1&a=2" adds the single value "1,2".
                    request.AddParameters(param.Key, (string)param.Value);
                }
            }

            // ContentLength is nullable, and both null and 0 fail the "> 0" test, so a request
            // that sends no Content-Length returns without a body.
            if (!enableRequestBodyReading || !(httpRequest.ContentLength > 0))
            {
                return request;
            }

            var contentType = httpRequest.ContentType;
            if (contentType != null && contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Debug(() => "Skipping request body reading for multipart/form-data POST - " + request.Uri + " ContentType: " + contentType);
                return request;
            }

            // AspNetCore: To read the request body data from the stream multiple times, we must first enable the stream for support.
            httpRequest.EnableBuffering();

            try
            {
                // The declared length goes to RequestData, which supplies the destination buffer.
                // With throwOnEndOfStream false, a body shorter than declared leaves the rest of
                // the buffer unfilled instead of throwing.
                await request.SetTruncatedBodyBytesAsync(
                    Convert.ToInt64(httpRequest.ContentLength),
                    async destination =>
                    {
                        // A single ReadAsync may return fewer bytes than the destination length,
                        // so reads repeat until the buffer is full or the stream ends.
                        await httpRequest.Body.ReadAtLeastAsync(destination, destination.Length, throwOnEndOfStream: false);
                    });
            }
            catch (IOException)
            {
                // Only IOException is caught; the request is still returned, just without body
                // bytes, and any other exception propagates.
                Logger.Warn(() => "Unable to capture request POST body - " + request.Uri);
            }

            // Rewinding depends on EnableBuffering above and runs after the IOException path too,
            // so the application reads the body from its start.
            httpRequest.Body.Position = 0;
            return request;
        }

        public IProtectContext SetProtectContext(HttpRequest httpRequest)
        {
            var requestIp = httpRequest.HttpContext.Connection.RemoteIpAddress;
            var clientIp = requestIp?.ToString();
            if (clientIp == null)
            {
                // A fixed placeholder is used when the connection reports no remote address.
                clientIp = "127.0.0.2";
            }

            // "::1" is ipv6 loopback
            if (clientIp == "::1")
            {
                // Only the exact text "::1" is mapped; other IPv6 forms are passed through
                // unchanged.
                clientIp = "127.0.0.1";
            }

            string[] forwardedIps = null;
            if (httpRequest.Headers.ContainsKey("X-Forwarded-For"))
            {
                forwardedIps = ((string)httpRequest.Headers["X-Forwarded-For"])
                    .Split(XForwardedHeaderSeparator, StringSplitOptions.RemoveEmptyEntries);
            }

            return _protectContextFactory.Create(clientIp, forwardedIps);
        }

        private static readonly char[] XForwardedHeaderSeparator = new char[] { ',' };

        private static string GetProtocol(HttpRequest request)
        {
            return request.ProtocolSafe();
        }

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("RequestContextHelpersNetCore");
    }
}
