using System.Web;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.Model;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet.Framework.Pipeline.ResponseCapture
{
    public interface IResponseCaptureManager
    {
        void BeginRequest(bool shouldRequestBeAnalyzed, HttpContextBase httpContext, RequestData requestData, RequestWrapper requestWrapper, ResponseState responseState);
        ResponseDefinition CompleteResponse(HttpContextBase httpContext, ResponseState state);
    }
}
