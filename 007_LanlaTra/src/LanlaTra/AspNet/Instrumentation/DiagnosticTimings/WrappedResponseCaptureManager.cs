/*
 * Passes response-capture calls straight through to ResponseCaptureManager, wrapping each one in a
 * profiler step from CreateStepMinTiming. This makes the begin and completion phases appear as
 * named timings. Arguments and the returned ResponseDefinition pass through unchanged.
 */
using LanlaTra.AspNet.Framework.Pipeline.ResponseCapture;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using System.Web;

namespace LanlaTra.AspNet.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Provides an injectable type to be wrapped over the <see cref="ResponseCaptureManager"/> for diagnostic timings.
    /// </summary>
    public class WrappedResponseCaptureManager : IResponseCaptureManager
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        /// <summary>
        /// Typed as the concrete class, so this wrapper can only wrap that implementation.
        /// </summary>
        private readonly ResponseCaptureManager _responseCaptureManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="WrappedResponseCaptureManager"/> class.
        /// </summary>
        /// <param name="profilerStepFactory"><see cref="IProfilerStepFactory"/>.</param>
        /// <param name="responseCaptureManager"><see cref="ResponseCaptureManager"/>.</param>
        public WrappedResponseCaptureManager(IProfilerStepFactory profilerStepFactory, ResponseCaptureManager responseCaptureManager)
        {
            _profilerStepFactory = profilerStepFactory;
            _responseCaptureManager = responseCaptureManager;
        }

        /// <see cref="IResponseCaptureManager"/>
        public void BeginRequest(bool shouldRequestBeAnalyzed, HttpContextBase httpContext, RequestData requestData, RequestWrapper requestWrapper, ResponseState responseState)
        {
            // The step is disposed when BeginRequest returns or throws, so it measures the full
            // inner call.
            using (_profilerStepFactory.CreateStepMinTiming("ResponseCaptureManager_BeginRequest", true))
            {
                _responseCaptureManager.BeginRequest(shouldRequestBeAnalyzed, httpContext, requestData, requestWrapper, responseState);
            }
        }

        /// <see cref="IResponseCaptureManager"/>
        public ResponseDefinition CompleteResponse(HttpContextBase httpContext, ResponseState responseState)
        {
            using (_profilerStepFactory.CreateStepMinTiming("ResponseCaptureManager_CompleteResponse", true))
            {
                // Returning inside using still disposes the step after CompleteResponse finishes,
                // so the timing covers the whole call, including when it throws.
                return _responseCaptureManager.CompleteResponse(httpContext, responseState);
            }
        }
    }
}
