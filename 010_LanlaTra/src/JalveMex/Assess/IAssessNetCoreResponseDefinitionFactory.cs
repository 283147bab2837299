/*
 * Contract for building a ResponseDefinition from a request, its response and the captured
 * response body bytes.
 */
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Assess
{
    public interface IAssessNetCoreResponseDefinitionFactory
    {
        ResponseDefinition CreateResponseDefinition(HttpRequest httpRequest, HttpResponse httpResponse,
            byte[] capturedResponse);
    }
}
