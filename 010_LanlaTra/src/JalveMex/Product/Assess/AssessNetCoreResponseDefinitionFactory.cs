/*
 * Builds a ResponseDefinition from an ASP.NET Core response and its captured body bytes, copying
 * URL, connection security, content type, status and every header. A flag read once from
 * configuration decides whether the body bytes are kept and decoded to text or replaced by empty
 * values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalteNo.Configurations;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace JalveMex.Product.Assess
{
    public class AssessNetCoreResponseDefinitionFactory : IAssessNetCoreResponseDefinitionFactory
    {
        private readonly bool _shouldCollectOnlyHeaders;


        public AssessNetCoreResponseDefinitionFactory(IConfiguration config)
        {
            // Headers-only mode holds only when response scanning is off and header scanning is
            // on; with both on, the flag is false and bodies are kept.
            _shouldCollectOnlyHeaders = !config.GetBoolValue("assess.enable_scan_response") && config.GetBoolValue("assess.enable_scan_headers");

        }

        public ResponseDefinition CreateResponseDefinition(RequestData requestData, HttpResponse httpResponse, byte[] capturedResponse)
        {
            var responseDefinition = new ResponseDefinition()
            {
                RequestUrl = requestData.Uri,
                IsSecureConnection = requestData.IsConnectionSecure(),
                ResponseHeaders = new List<TelrarioHttpHeader>(),
                ResponseContentType = httpResponse.ContentType,
                StatusCode = httpResponse.StatusCode,
                ResponseStatus = httpResponse.StatusCode.ToString()
            };

            foreach (var (key, values) in httpResponse.Headers)
            {
                // Casting StringValues to string joins a header's multiple values with commas,
                // giving one entry per header name.
                responseDefinition.ResponseHeaders.Add(new TelrarioHttpHeader(key, (string)values));
            }

            if (!_shouldCollectOnlyHeaders && capturedResponse != null)
            {
                responseDefinition.ResponseBodyBytes = capturedResponse;

                // The charset comes from the response content type, so the body text follows the
                // encoding the response declares.
                var charset = RequestDataExtensions.GetEncodingFromContentType(responseDefinition.ResponseContentType);
                responseDefinition.ResponseBody = charset.GetString(responseDefinition.ResponseBodyBytes);
            }
            else
            {
                // Empty values, not null, are set both in headers-only mode and when no body was
                // captured.
                responseDefinition.ResponseBodyBytes = Array.Empty<byte>();
                responseDefinition.ResponseBody = string.Empty;
            }

            return responseDefinition;
        }
    }
}
