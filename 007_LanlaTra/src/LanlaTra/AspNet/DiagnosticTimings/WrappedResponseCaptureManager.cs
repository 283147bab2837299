/*
 * Times each response capture manager call in a profiler step from `CreateStepMinTiming`. The
 * three methods mirror the capture lifecycle: begin capture for a request, complete the response
 * into a `ResponseDefinition`, then end. Each forwards its arguments unchanged, so call order and
 * behaviour stay those of the inner manager.
 */
#pragma warning disable 1591

using LanlaTra.AspNet.Model.Http;
using LanlaTra.AspNet.Pipeline.ResponseCapture;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using System.Web;

namespace LanlaTra.AspNet.DiagnosticTimings
{
    public class WrappedResponseCaptureManager : IResponseCaptureManager
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly ResponseCaptureManager _responseCaptureManager;

        public WrappedResponseCaptureManager(IProfilerStepFactory profilerStepFactory, ResponseCaptureManager responseCaptureManager)
        {
            _profilerStepFactory = profilerStepFactory;
            _responseCaptureManager = responseCaptureManager;
        }

        /// <summary>
        /// The `shouldRequestBeAnalyzed` flag is passed through untouched; deciding what it means
        /// is left to the inner manager.
        /// </summary>
        public void BeginRequest(bool shouldRequestBeAnalyzed, HttpContextBase httpContext, RequestData requestData, RequestWrapper requestWrapper)
        {
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(ResponseCaptureManager)}_{nameof(BeginRequest)}"))
            {
                _responseCaptureManager.BeginRequest(shouldRequestBeAnalyzed, httpContext, requestData, requestWrapper);
            }
        }

        public ResponseDefinition CompleteResponse(HttpContextBase httpContext)
        {
            // The returned definition is computed inside the step, so the timing covers building
            // the response definition. The step is disposed only after the value is ready to
            // return.
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(ResponseCaptureManager)}_{nameof(CompleteResponse)}"))
            {
                return _responseCaptureManager.CompleteResponse(httpContext);
            }
        }

        public void EndRequest()
        {
            // Takes no arguments, so whatever request state the inner manager keeps must have been
            // set up by its `BeginRequest`.
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(ResponseCaptureManager)}_{nameof(EndRequest)}"))
            {
                _responseCaptureManager.EndRequest();
            }
        }
    }
}
