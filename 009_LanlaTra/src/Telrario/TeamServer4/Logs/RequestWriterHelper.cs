/*
 * StringBuilder extensions that render HTTP requests and responses as readable text for the
 * request logs. A request is shown as its method, absolute URL and HTTP version, then client
 * default headers, request headers and content headers, with Authorization and API-Key values
 * masked. A response is shown as its status, its headers and optionally its body. When the Base64
 * encoding header is present, the known server and application headers are also shown decoded next
 * to their raw values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using DalteNo.Utilities;

namespace Telrario.TeamServer4.Logs
{
    public static class RequestWriterHelper
    {
        public static StringBuilder AppendRequestInfo(this StringBuilder sb, HttpRequestMessage httpRequest, HttpClient httpClient)
        {
            // Relative URIs are resolved against the client's BaseAddress so that the log shows
            // the complete URL.
            var fullUrl = (httpRequest.RequestUri?.IsAbsoluteUri == true
                ? httpRequest.RequestUri
                : new Uri(httpClient.BaseAddress, httpRequest.RequestUri)).ToString();
            var pars = $"{httpRequest.Method} {fullUrl} HTTP/{httpRequest.Version} ";

            sb.AppendLine(pars);

            var defaultHeaders = httpClient.DefaultRequestHeaders;
            var requestHeaders = httpRequest.Headers;
            // Concat does not merge, so a header set both on the client and on the request is
            // listed twice.
            var allHeaders = defaultHeaders.Concat(requestHeaders).Concat(httpRequest.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()).ToList();
            foreach (var header in allHeaders)
            {
                // The match ignores case, so "authorization" is masked too.
                if (IsSensitive(header.Key))
                {
                    sb.Append(header.Key).AppendLine(": <redacted>");
                }
                else
                {
                    sb.Append(header.Key).Append(": ").AppendLine(string.Join(", ", header.Value));
                }
            }

            if (httpRequest.Headers.HasBase64EncodingHeader())
            {
                AppendResponseHeadersDecoded(sb, httpRequest.Headers);
            }

            return sb;
        }

        /// <summary>
        /// Only these header names are decoded. The lookup in AppendResponseHeadersDecoded uses
        /// string[] Contains, which is case-sensitive.
        /// </summary>
        private static readonly string[] TeamServerHeaderNames =
        {
            "Server-Type",
            "Server-Path",
            "Server-Name",
            "Application-Name",
            "Application-Path",
            "Application-Version"
        };

        public static StringBuilder AppendResponseInfo(this StringBuilder sb, HttpResponseMessage httpResponse, bool base64Encoded, bool logResponseContent = true)
        {
            sb.Append($"{(int)httpResponse.StatusCode} - {httpResponse.ReasonPhrase}").AppendLine();

            foreach (var header in httpResponse.Headers)
            {
                sb.Append(header.Key + ": ");
                sb.AppendLine(string.Join(", ", header.Value));
            }

            if (httpResponse.Headers.HasBase64EncodingHeader())
            {
                AppendResponseHeadersDecoded(sb, httpResponse.Headers);
            }

            if (logResponseContent)
            {
                // Blocks on the async read through .Result. An empty or missing body adds nothing.
                var responseBody = httpResponse?.Content?.ReadAsStringAsync()?.Result;
                if (!string.IsNullOrEmpty(responseBody))
                {
                    sb.AppendLine().AppendLine(responseBody);
                }
            }

            return sb;
        }

        private static bool IsSensitive(string key)
        {
            return key.Equals("Authorization", StringComparison.InvariantCultureIgnoreCase) || key.Equals("API-Key", StringComparison.InvariantCultureIgnoreCase);
        }

        private static void AppendResponseHeadersDecoded(StringBuilder sb, System.Net.Http.Headers.HttpHeaders httpResponseHeaders)
        {
            // Called for both request and response headers. Headers outside TeamServerHeaderNames
            // are skipped.
            var encodedHeaders =
                httpResponseHeaders.Where(header => TeamServerHeaderNames.Contains(header.Key))
                    .ToList();

            var hasHeaders = encodedHeaders.Any();

            if (!hasHeaders)
            {
                return;
            }

            sb.AppendLine();

            sb.AppendLine("Base64 Encoded Headers:");
            foreach (var header in encodedHeaders)
            {
                sb.Append(header.Key).Append(": ");
                // Each value is written as the Base64Decode result, an arrow, then the raw value,
                // and multiple values are joined with commas.
                var valueStr = header.Value.Select(s => EncodingUtil.Base64Decode(s) + " -> " + s);
                sb.AppendLine(string.Join(", ", valueStr));
            }
        }
    }
}
