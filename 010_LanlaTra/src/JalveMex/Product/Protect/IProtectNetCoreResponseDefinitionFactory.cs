/*
 * Builds a ResponseDefinition model from an ASP.NET Core HttpRequest and HttpResponse pair.
 */
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Product.Protect
{
    public interface IProtectNetCoreResponseDefinitionFactory
    {
        ResponseDefinition CreateResponseDefinition(HttpRequest httpRequest, HttpResponse httpResponse);
    }
}
