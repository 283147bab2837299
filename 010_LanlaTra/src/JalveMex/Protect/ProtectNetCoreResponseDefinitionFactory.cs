using LanlaTra.Model;
using JalveMex.Utilities;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;

namespace JalveMex.Protect
{
    public class ProtectNetCoreResponseDefinitionFactory : IProtectNetCoreResponseDefinitionFactory
    {
        public ResponseDefinition CreateResponseDefinition(HttpRequest httpRequest, HttpResponse httpResponse)
        {
            // A fresh id is made on every call, so it does not match any id held in the request
            // context.
            var requestId = Guid.NewGuid();

            // The status code and headers are captured as they stand when the response starts. The
            // body is left empty because it has not been written yet.
            var responseDefinition = new ResponseDefinition
            {
                RequestId = requestId,
                RequestUrl = httpRequest.Path,
                RequestMethod = httpRequest.Method,
                RequestVersion = httpRequest.ProtocolSafe(),
                ResponseHeaders = new List<TelrarioHttpHeader>(),
                IsSecureConnection = httpRequest.IsHttps,
                ResponseContentType = httpResponse.ContentType,
                StatusCode = httpResponse.StatusCode,
                ResponseStatus = httpResponse.StatusCode.ToString(),
                ResponseBody = string.Empty, //This is not available at the end of the response process and needs to be grabbed at the start
                ResponseBodyBytes = Array.Empty<byte>() //This is not available at the end of the response process and needs to be grabbed at the start
            };

            // Each header keeps all of its values in one entry, and the order is that of the
            // response header collection.
            foreach (var (key, value) in httpResponse.Headers)
            {
                responseDefinition.ResponseHeaders.Add(new TelrarioHttpHeader(key, value));
            }

            return responseDefinition;
        }
    }
}
