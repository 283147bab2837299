/*
 * Builds a ResponseDefinition snapshot from an ASP.NET Core request and response plus the captured
 * body bytes. It copies the request path, method and protocol, the response status and content
 * type, and every response header. The body is decoded with the encoding named in the content
 * type, unless configuration selects headers only. The secure flag comes from IsHttps, falling
 * back to the first X-Forwarded-Proto value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalveMex.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using Microsoft.AspNetCore.Http;
using DalteNo.Configurations;
using IConfiguration = DalteNo.Configurations.IConfiguration;

namespace JalveMex.Assess
{
    public class AssessNetCoreResponseDefinitionFactory : IAssessNetCoreResponseDefinitionFactory
    {
        private static readonly char[] HeaderValueSeparatorChars = { ',' };

        /// <summary>
        /// Set once in the constructor: true only when response scanning is off and header scanning
        /// is on, so later configuration changes have no effect here.
        /// </summary>
        private readonly bool _shouldCollectOnlyHeaders;

        public AssessNetCoreResponseDefinitionFactory(IConfiguration config)
        {
            _shouldCollectOnlyHeaders = config.GetBoolValue("assess.enable_scan_response") == false &&
                                        config.GetBoolValue("assess.enable_scan_headers");
        }

        public ResponseDefinition CreateResponseDefinition(HttpRequest httpRequest, HttpResponse httpResponse,
            byte[] capturedResponse)
        {
            // Each call gets a new id, so two definitions built for the same request never share
            // one.
            var httpRequestId = Guid.NewGuid();

            var responseDefinition = new ResponseDefinition
            {
                RequestId = httpRequestId,
                RequestUrl = httpRequest.Path,
                RequestMethod = httpRequest.Method,
                RequestVersion = httpRequest.ProtocolSafe(),
                ResponseHeaders = new List<TelrarioHttpHeader>(),
                IsSecureConnection = IsConnectionSecure(httpRequest),
                ResponseContentType = httpResponse.ContentType,
                StatusCode = httpResponse.StatusCode,
                ResponseStatus = httpResponse.StatusCode.ToString()
            };

            foreach (var (key, value) in httpResponse.Headers)
                responseDefinition.ResponseHeaders.Add(new TelrarioHttpHeader(key, value));

            if (!_shouldCollectOnlyHeaders && capturedResponse != null)
            {
                responseDefinition.ResponseBodyBytes = capturedResponse;
                var encoding =
                    RequestDataExtensions.GetEncodingFromContentType(responseDefinition.ResponseContentType);
                responseDefinition.ResponseBody = encoding.GetString(responseDefinition.ResponseBodyBytes);
            }
            else
            {
                // A skipped or null body becomes an empty array and empty string, never null.
                responseDefinition.ResponseBodyBytes = Array.Empty<byte>();
                responseDefinition.ResponseBody = string.Empty;
            }

            return responseDefinition;
        }

        private bool IsConnectionSecure(HttpRequest httpRequest)
        {
            if (httpRequest.IsHttps) return true;

            if (!httpRequest.Headers.TryGetValue("X-Forwarded-Proto", out var proto))
                return false;

            // A header that is present but has no values counts as not secure.
            if (proto.Count < 1)
                return false;

            var forwardedProto = proto[0];
            if (forwardedProto == null)
                return false;

            // Only text before the first comma is kept, so "https, http" yields "https"; trimming
            // and case-insensitive comparison also accept " HTTPS".
            var mainValue = forwardedProto.Split(HeaderValueSeparatorChars, 2)[0];

            return string.Equals(@"https", mainValue?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
