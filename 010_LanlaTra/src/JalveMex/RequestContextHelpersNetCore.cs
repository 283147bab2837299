/*
 * Builds a RequestData snapshot from an ASP.NET Core HttpRequest, holding the method, port,
 * scheme, protocol version, path, query string and case-insensitive copies of the headers. It also
 * fills the query parameters and, if the caller allows it, the body bytes. When asked, it first
 * builds a ProtectContext from the remote address and the X-Forwarded-For header. Reading the body
 * turns on buffering and rewinds the stream afterwards, so later readers in the pipeline still get
 * the whole body.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules;
using JalveMex.Utilities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using NLog;

namespace JalveMex
{
    public class RequestContextHelpersNetCore
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RequestContextHelpersNetCore));

        /// <summary>
        /// Splits X-Forwarded-For into one entry per hop.
        /// </summary>
        private static readonly char[] XForwardedHeaderSeparator = new[] { ',' };
        
        /// <summary>
        /// The cookie dictionary is handed over empty, and parameters come only from the query
        /// string.
        /// </summary>
        public static async Task<RequestData> CreateFromHttpRequest(HttpRequest httpRequest, bool setProtectContext, bool enableRequestBodyReading)
        {
            ProtectContext protectContext = null;
            if (setProtectContext)
            {
                protectContext = SetProtectContext(httpRequest);
            }
            var method = httpRequest.Method;
            var remotePort = httpRequest.HttpContext.Connection.LocalPort;
            var scheme = httpRequest.Scheme;
            var version = GetProtocol(httpRequest).GetVersionFromServerProtocol();
            var path = (string)httpRequest.Path;

            var queryString = "";
            if (httpRequest.QueryString.HasValue)
            {
                queryString = httpRequest.QueryString.Value;
            }

            // Stores "?a=1" as "a=1".
            if (queryString.StartsWith("?", StringComparison.Ordinal))
            {
                queryString = queryString.Remove(0, 1);
            }

            // Ordinal ignore-case keys, so "Accept" and "accept" share one entry.
            var requestParameters = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            var headers = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (httpRequest.Headers != null && httpRequest.Headers.Count > 0)
            {
                foreach (string headerName in httpRequest.Headers.Keys)
                {
                    // Copies each header's values into a new list owned by the RequestData.
                    headers.GetOrAdd(headerName, key => new List<string>(httpRequest.Headers[headerName]));
                }
            }

            var cookies = new ConcurrentDictionary<string, object>();

            var activity = RequestActivity.CreateActivity(method, path);

            var requestData = new RequestData(method, remotePort, scheme, version, path, queryString, requestParameters, headers, cookies, activity, protectContext);

            // Casting StringValues to string joins repeated values with commas, so "a=1&a=2" gives
            // one parameter "a" with "1,2".
            if (queryString.Length > 0)
            {
                foreach (var queryPair in httpRequest.Query)
                {
                    requestData.AddParameters(queryPair.Key, (string)queryPair.Value);
                }
            }

            var contentLength = httpRequest.ContentLength;
            // A null ContentLength, as with chunked bodies, fails the first comparison, so only
            // bodies of known size from 1 to 77999 bytes are read.
            if (contentLength > 0 && enableRequestBodyReading && contentLength < 78000)
            {
                // Without buffering, the stream could not be rewound below.
                httpRequest.EnableBuffering();
                try
                {
                    byte[] buffer = new byte[Convert.ToInt32(httpRequest.ContentLength)];
                    int offset = 0;
                    int read;
                    // ReadAsync may return fewer bytes than asked for, so the loop runs until the
                    // buffer is full or the stream ends. An early end leaves the rest of the
                    // buffer as zeros.
                    while (offset < buffer.Length && (read = await httpRequest.Body.ReadAsync(buffer, offset, buffer.Length - offset)) > 0)
                    {
                        offset += read;
                    }
                    requestData.SetBodyBytes(buffer);
                    buffer = null;
                }
                catch (IOException)
                {
                    // The body stays unset, and exceptions other than IOException propagate.
                    Logger.Warn(() => "Unable to capture request POST body");
                }

                // Rewinds so the next reader starts at the first byte.
                httpRequest.Body.Position = 0;
            }

            return requestData;
        }

        private static ProtectContext SetProtectContext(HttpRequest httpRequest)
        {
            var remoteIpAddress = httpRequest.HttpContext.Connection.RemoteIpAddress;
            string remoteAddr = remoteIpAddress?.ToString();
            if (remoteAddr == null) remoteAddr = "127.0.0.2";
            if (remoteAddr == "::1") remoteAddr = "127.0.0.1";
            string[] forwardedFor = null;
            if (httpRequest.Headers.ContainsKey("X-Forwarded-For"))
            {
                forwardedFor = ((string)httpRequest.Headers["X-Forwarded-For"]).Split(XForwardedHeaderSeparator, StringSplitOptions.RemoveEmptyEntries);
            }

            return new ProtectContext(remoteAddr, forwardedFor);
        }

        private static string GetProtocol(HttpRequest request)
        {
            return request.ProtocolSafe();
        }
    }
}
