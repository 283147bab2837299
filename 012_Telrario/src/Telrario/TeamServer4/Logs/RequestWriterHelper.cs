/*
 * Extension helpers that render an HTTP request or response as readable log text. Request output
 * is a start line with the absolute URI, then client default, request and content headers with
 * credential headers redacted. Response output is the status line, headers and, optionally, the
 * body. When the base64-encoding header is present, known encoded headers are listed again with
 * decoded values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using DalteNo.Utilities;

namespace Telrario.TeamServer4.Logs
{
    public static class RequestWriterHelper
    {
        /// <summary>
        /// Only these exact names are decoded; matching against this array is case-sensitive.
        /// </summary>
        private static readonly string[] Base64EncodedHeaders =
        {
            "Server-Type", "Server-Path", "Server-Name", "Application-Name", "Application-Path", "Application-Version"
        };

        public static StringBuilder AppendRequestInfo(this StringBuilder sb, HttpRequestMessage httpRequest, HttpClient httpClient)
        {
            var fullUri = (httpRequest.RequestUri?.IsAbsoluteUri == true
                ? httpRequest.RequestUri
                : new Uri(httpClient.BaseAddress, httpRequest.RequestUri)).ToString();
            sb.AppendLine($"{httpRequest.Method} {fullUri} HTTP/{httpRequest.Version} ");

            // Client defaults come first, so a header set both on the client and the request
            // appears twice.
            IEnumerable<KeyValuePair<string, IEnumerable<string>>> requestHeaders = httpClient.DefaultRequestHeaders.Concat(httpRequest.Headers);
            IEnumerable<KeyValuePair<string, IEnumerable<string>>> contentHeaders = httpRequest.Content?.Headers;
            var allHeaders = requestHeaders
                .Concat(contentHeaders ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
                .ToList();

            foreach (var header in allHeaders)
            {
                if (!IsSensitiveHeader(header.Key))
                {
                    sb.Append(header.Key).Append(": ").AppendLine(string.Join(", ", header.Value));
                }
                else
                {
                    // The header name is kept so readers can still see it was sent.
                    sb.Append(header.Key).AppendLine(": <redacted>");
                }
            }

            if (HttpUtil.HasBase64EncodingHeader(httpRequest.Headers))
            {
                // Encoded values were already written raw above; this adds a separate decoded
                // section.
                AppendBase64EncodedHeaders(sb, httpRequest.Headers);
            }

            return sb;
        }

        public static StringBuilder AppendResponseInfo(this StringBuilder sb, HttpResponseMessage httpResponse, bool base64Encoded, bool logResponseContent = true)
        {
            sb.Append($"{(int)httpResponse.StatusCode} - {httpResponse.ReasonPhrase}").AppendLine();

            // Response headers are written as received, with no redaction.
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
                // Blocks synchronously on the content read; an empty or null body adds nothing.
                var content = httpResponse?.Content?.ReadAsStringAsync()?.Result;
                if (!string.IsNullOrEmpty(content))
                {
                    sb.AppendLine().AppendLine(content);
                }
            }

            return sb;
        }

        private static bool IsSensitiveHeader(string header)
        {
            // Matching ignores case, so "authorization" is redacted too.
            return header.Equals("Authorization", StringComparison.InvariantCultureIgnoreCase)
                   || header.Equals("API-Key", StringComparison.InvariantCultureIgnoreCase);
        }

        private static void AppendBase64EncodedHeaders(StringBuilder sb, HttpHeaders headers)
        {
            var encodedHeaders = headers.Where(h => Base64EncodedHeaders.Contains(h.Key)).ToList();
            if (encodedHeaders.Any())
            {
                sb.AppendLine();
                sb.AppendLine("Base64 Encoded Headers:");
                foreach (var header in encodedHeaders)
                {
                    sb.Append(header.Key).Append(": ");
                    // Each value is written as "decoded -> original", and multiple values are
                    // joined with commas.
                    var decodedValues = header.Value.Select(v => EncodingUtil.Base64Decode(v) + " -> " + v);
                    sb.AppendLine(string.Join(", ", decodedValues));
                }
            }
        }
    }
}
