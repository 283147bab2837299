/*
 * StringBuilder extension methods that render an HTTP request or response as readable log text.
 * Request output merges the client's default headers, the request headers and the content headers,
 * and masks Authorization and API-Key values. For both requests and responses, when HttpUtil
 * reports the encoding header, it adds a section listing the known Base64-encoded headers with
 * their decoded values.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using DalteNo.Utilities;

namespace Telrario.TeamServer.Logs
{
    public static class RequestWriterHelper
    {
        public static StringBuilder AppendRequestInfo(this StringBuilder sb, HttpRequestMessage httpRequest, HttpClient httpClient)
        {
            // Relative request URIs are resolved against the client's BaseAddress, so the logged
            // line shows an absolute address; for example, a base ending in /api/ plus relative
            // v1/x gives one ending in /api/v1/x.
            var fullUri = (httpRequest.RequestUri?.IsAbsoluteUri == true
                ? httpRequest.RequestUri
                : new Uri(httpClient.BaseAddress, httpRequest.RequestUri)).ToString();

            sb.AppendLine(string.Format("{0} {1} HTTP/{2} ", httpRequest.Method, fullUri, httpRequest.Version));

            // Client defaults come first and Concat does not merge names, so a header set both by
            // default and per request appears twice; content headers are added only when content
            // exists.
            var combinedHeaders = httpClient.DefaultRequestHeaders.Concat(httpRequest.Headers)
                .Concat(httpRequest.Content?.Headers
                        ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>>())
                .ToList();

            foreach (var header in combinedHeaders)
            {
                if (!IsSensitiveHeader(header.Key))
                {
                    sb.Append(header.Key).Append(": ").AppendLine(string.Join(", ", header.Value));
                }
                else
                {
                    sb.Append(header.Key).AppendLine(": <redacted>");
                }
            }

            if (HttpUtil.HasBase64EncodingHeader(httpRequest.Headers))
            {
                AppendBase64EncodedHeaders(sb, httpRequest.Headers);
            }

            return sb;
        }

        public static StringBuilder AppendResponseInfo(this StringBuilder sb, HttpResponseMessage httpResponse, bool base64Encoded, bool logResponseContent = true)
        {
            sb.Append(string.Format("{0} - {1}", (int)httpResponse.StatusCode, httpResponse.ReasonPhrase))
                .AppendLine();

            foreach (var header in httpResponse.Headers)
            {
                sb.Append(header.Key + ": ");
                sb.AppendLine(string.Join(", ", header.Value));
            }

            if (HttpUtil.HasBase64EncodingHeader(httpResponse.Headers))
            {
                AppendBase64EncodedHeaders(sb, httpResponse.Headers);
            }
            if (logResponseContent)
            {
                // Waits synchronously on the asynchronous read through Result; a null or empty
                // body adds nothing.
                var responseLoggedContent = httpResponse?.Content?.ReadAsStringAsync()?.Result;
                if (!string.IsNullOrEmpty(responseLoggedContent))
                {
                    sb.AppendLine().AppendLine(responseLoggedContent);
                }
            }

            return sb;
        }

        private static readonly string[] Base64EncodedHeaders = {
            "Server-Type", "Server-Path", "Server-Name",
            "Application-Name", "Application-Path", "Application-Version"
        };

        /// <summary>
        /// The comparison ignores case, so lower-case forms such as authorization or api-key are
        /// masked as well.
        /// </summary>
        private static bool IsSensitiveHeader(string header)
        {
            return header.Equals("Authorization", StringComparison.InvariantCultureIgnoreCase)
                   || header.Equals("API-Key", StringComparison.InvariantCultureIgnoreCase);
        }

        private static void AppendBase64EncodedHeaders(StringBuilder sb, HttpHeaders headers)
        {
            // Might return multiple header with same name so convert result to list.
            var base64HeaderValues = headers
                .Where(h => Base64EncodedHeaders.Contains(h.Key))
                .ToList();

            if (!base64HeaderValues.Any())
            {
                return;
            }

            sb.AppendLine();
            sb.AppendLine("Base64 Encoded Headers:");

            foreach (var headerValue in base64HeaderValues)
            {
                sb.Append(headerValue.Key).Append(": ");
                // Each value is printed as decoded -> original, and the pairs are comma-separated
                // when a header carries several values.
                var decodedHeaderValues = headerValue.Value.Select(h => EncodingUtil.Base64Decode(h) + " -> " + h);

                sb.AppendLine(string.Join(", ", decodedHeaderValues));
            }
        }
    }
}
