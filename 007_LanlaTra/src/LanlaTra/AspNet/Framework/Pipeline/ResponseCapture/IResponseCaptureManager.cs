using System.Web;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using ResponseState = LanlaTra.Model.Http.ResponseState;

namespace LanlaTra.AspNet.Framework.Pipeline.ResponseCapture
{
    public interface IResponseCaptureManager
    {
        void BeginRequest(bool shouldRequestBeAnalyzed, HttpContextBase httpContext, RequestData requestData, RequestWrapper requestWrapper, ResponseState responseState);
        ResponseDefinition CompleteResponse(HttpContextBase httpContext, ResponseState state);
    }
}
