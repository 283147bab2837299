/*
 * Builds a ResponseDefinition from the request path and HTTPS flag plus the response content type,
 * status code and headers. The body fields are set to an empty string and an empty byte array, so
 * consumers receive response metadata only.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Product.Protect
{
    /// <inheritdoc cref="IProtectNetCoreResponseDefinitionFactory" />
    public class ProtectNetCoreResponseDefinitionFactory : IProtectNetCoreResponseDefinitionFactory
    {
        /// <inheritdoc />
        public ResponseDefinition CreateResponseDefinition(HttpRequest httpRequest, HttpResponse httpResponse)
        {
            // The status code is stored twice, as a number and as its text, so 404 gives
            // StatusCode 404 and ResponseStatus "404".
            var responseDefinition = new ResponseDefinition
            {
                RequestUrl = httpRequest.Path,
                ResponseHeaders = new List<TelrarioHttpHeader>(),
                IsSecureConnection = httpRequest.IsHttps,
                ResponseContentType = httpResponse.ContentType,
                StatusCode = httpResponse.StatusCode,
                ResponseStatus = httpResponse.StatusCode.ToString(),
                ResponseBody = string.Empty,
                ResponseBodyBytes = Array.Empty<byte>()
            };

            // Each header is copied with all of its values, reflecting only the headers present on
            // the response at the moment of the call.
            foreach (var (key, value) in httpResponse.Headers)
            {
                responseDefinition.ResponseHeaders.Add(new TelrarioHttpHeader(key, value));
            }

            return responseDefinition;
        }
    }
}
