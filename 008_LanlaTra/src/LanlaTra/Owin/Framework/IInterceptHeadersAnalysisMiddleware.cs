using System.Threading.Tasks;
using LanlaTra.Model;
using LanlaTra.Owin.Framework;
using Microsoft.Owin;
using System.Collections.Generic;

namespace LanlaTra.Owin.Framework
{
    /// <summary>
    /// Middleware that records AppSensor events relating to HTTP headers.
    /// </summary>
    public interface IInterceptHeadersAnalysisMiddleware
    {
        /// <summary>
        /// Records header events for the request, then hands off to next with the same context,
        /// decision and app.
        /// </summary>
        Task Process(
            NextAnalysisDelegate next,
            IOwinContext context,
            ResponseCaptureDecision responseCaptureDecision,
            System.Func<IDictionary<string, object>, Task> app);
    }
}
