/*
 * Contract for building a ResponseDefinition from a request and its response, with no captured
 * body bytes.
 */
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Protect
{
    public interface IProtectNetCoreResponseDefinitionFactory
    {
        ResponseDefinition CreateResponseDefinition(HttpRequest httpRequest, HttpResponse httpResponse);
    }
}
