/*
 * Builds a response definition from request data, the ASP.NET Core response and its captured body
 * bytes.
 */
using LanlaTra.Model;
using LanlaTra.Model.Http;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Product.Assess
{
    public interface IAssessNetCoreResponseDefinitionFactory
    {
        ResponseDefinition CreateResponseDefinition(RequestData requestData, HttpResponse httpResponse, byte[] capturedResponse);
    }
}
