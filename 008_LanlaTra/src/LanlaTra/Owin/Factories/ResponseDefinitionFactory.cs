/*
 * Captures request and response metadata from an OWIN context into a ResponseDefinition for
 * Protect analysis, leaving the body empty. The connection counts as secure when the transport is
 * secure, or when a proxy's X-Forwarded-Proto header names https.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using Microsoft.Owin;

namespace LanlaTra.Owin.Factories
{
    public class ResponseDefinitionFactory
    {
        private static readonly char[] HeaderValueSeparatorChars = new char[] { ',' };

        public ResponseDefinition Create(IOwinRequest httpRequest, IOwinResponse httpResponse)
        {
            // Each call gets a fresh random RequestId. ResponseStatus is the numeric code as text,
            // so 404 becomes "404".
            var responseDefinition = new ResponseDefinition()
            {
                RequestId = Guid.NewGuid(),
                RequestUrl = httpRequest.Path.Value,
                RequestMethod = httpRequest.Method,
                RequestVersion = httpRequest.Protocol,
                ResponseHeaders = new List<TelrarioHttpHeader>(),
                IsSecureConnection = IsConnectionSecure(httpRequest),
                ResponseContentType = httpResponse.ContentType,
                StatusCode = httpResponse.StatusCode,
                ResponseStatus = httpResponse.StatusCode.ToString()
            };

            // Every response header is copied by key, with its value read back through the header
            // indexer as one string.
            foreach (var header in httpResponse.Headers)
            {
                var key = header.Key;
                var value = httpResponse.Headers[key];
                responseDefinition.ResponseHeaders.Add(new TelrarioHttpHeader(key, value));
            }
            // Only metadata is captured, and the body fields are set to empty rather than null.
            responseDefinition.ResponseBodyBytes = Array.Empty<byte>();
            responseDefinition.ResponseBody = string.Empty;

            return responseDefinition;
        }

        private bool IsConnectionSecure(IOwinRequest httpRequest)
        {
            if (httpRequest.IsSecure)
                return true;

            if (httpRequest.Headers.TryGetValue("X-Forwarded-Proto", out var header) &&
                header != null && header.Length >= 1)
            {
                switch (header)
                {
                    case var _ when header.Length > 0:
                        // Only the first header value is read, and within it only the first
                        // comma-separated entry, trimmed and compared ignoring case. So "HTTPS,
                        // http" counts as secure, while "http, https" does not.
                        var proto = header[0]
                            ?.Split(HeaderValueSeparatorChars, 2)[0]
                            ?.Trim();

                        if (string.Equals("https", proto, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }

                        break;
                    default:
                        break;
                }
            }

            return false;
        }
    }
}
