using LanlaTra.Model;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet.Framework.Pipeline.ResponseCapture
{
    public interface IResponseDefinitionFactory
    {
        ResponseDefinition Create(RequestData requestData, bool shouldCaptureResponseBody);
    }
}
