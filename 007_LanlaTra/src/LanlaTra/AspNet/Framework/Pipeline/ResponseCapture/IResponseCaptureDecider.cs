using System.Web;

namespace LanlaTra.AspNet.Framework.Pipeline.ResponseCapture
{
    /// <summary>
    /// Decides per request whether its response is analysed and how much of it is captured.
    /// </summary>
    public interface IResponseCaptureDecider
    {
        LanlaTra.Model.ResponseCaptureDecision Decide(HttpContextBase httpContext, bool shouldAnalyzeRequest);
    }
}
