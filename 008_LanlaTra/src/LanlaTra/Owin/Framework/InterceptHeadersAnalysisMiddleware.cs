using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanlaTra.Model;
using Microsoft.Owin;

namespace LanlaTra.Owin.Framework
{
    /// <summary>
    /// The header step of <see cref="TelrarioOwinMiddleware"/>'s pipeline. The agent records no
    /// header events of its own for OWIN, so the request goes on unchanged.
    /// </summary>
    public class InterceptHeadersAnalysisMiddleware : IInterceptHeadersAnalysisMiddleware
    {
        public Task Process(NextAnalysisDelegate next, IOwinContext context, ResponseCaptureDecision responseCaptureDecision,
            Func<IDictionary<string, object>, Task> app)
        {
            return next(context, responseCaptureDecision, app);
        }
    }
}
