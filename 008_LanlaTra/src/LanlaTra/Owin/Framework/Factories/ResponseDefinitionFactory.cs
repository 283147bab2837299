/*
 * Snapshots an OWIN response into a ResponseDefinition holding the request path, status code,
 * content type and headers, with the body left empty. The connection counts as secure when OWIN
 * reports HTTPS, or when the first X-Forwarded-Proto value names https.
 */
using LanlaTra.Model;
using Microsoft.Owin;
using System;
using System.Collections.Generic;

namespace LanlaTra.Owin.Framework.Factories
{
    public class ResponseDefinitionFactory
    {
        private const string ForwardedProtoHeader = "X-Forwarded-Proto";
        private const string HttpsProtocol = "https";
        private static readonly char[] HeaderValueSeparatorChars = { ',' };

        public ResponseDefinition Create(IOwinRequest httpRequest, IOwinResponse httpResponse)
        {
            var responseDefinition = new ResponseDefinition
            {
                RequestUrl = httpRequest.Path.Value,
                ResponseHeaders = new List<TelrarioHttpHeader>(),
                IsSecureConnection = IsConnectionSecure(httpRequest),
                ResponseContentType = httpResponse.ContentType,
                StatusCode = httpResponse.StatusCode,
                ResponseStatus = httpResponse.StatusCode.ToString(),
                ResponseBodyBytes = Array.Empty<byte>(),
                ResponseBody = string.Empty
            };

            foreach (var header in httpResponse.Headers)
            {
                // Indexing Headers by key joins all values of that header into one comma-separated
                // string, so each header name is added once.
                responseDefinition.ResponseHeaders.Add(new TelrarioHttpHeader(header.Key, httpResponse.Headers[header.Key]));
            }

            return responseDefinition;
        }

        private bool IsConnectionSecure(IOwinRequest httpRequest)
        {
            if (httpRequest.IsSecure)
            {
                return true;
            }

            if (httpRequest.Headers.TryGetValue(ForwardedProtoHeader, out var headerValues))
            {
                if (headerValues != null && headerValues.Length >= 1)
                {
                    if (headerValues[0] != null)
                    {
                        // Only the first entry of the first header value counts, e.g. "HTTPS,
                        // http" gives HTTPS, which then matches once trimmed and compared ignoring
                        // case.
                        var commaSeparated = headerValues[0].Split(HeaderValueSeparatorChars, 2);
                        var protocol = commaSeparated[0];

                        if (string.Equals(HttpsProtocol, protocol?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
