/*
 * Decorates the protect pipeline listener so that its begin and end callbacks are each timed in a
 * profiler step. The step is created from the dedicated protect step factory, named after the
 * wrapped type and method, and disposed when the `using` block exits. Disposal happens even if the
 * inner call throws.
 */
#pragma warning disable 1591

using System.Web;
using LanlaTra.AspNet.Pipeline.Listeners;
using LanlaTra.AspNet.Protect;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet.DiagnosticTimings
{
    public class WrappedProtectPipelineListener : IAspNetPipelineListener
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly IAspNetPipelineListener _protectPipelineListener;

        /// <summary>
        /// Requires the concrete `ProfilerProtectStepFactory` and `ProtectPipelineListener`, so the
        /// container must register those exact types for this wrapper to be built.
        /// </summary>
        public WrappedProtectPipelineListener(
            ProfilerProtectStepFactory profilerStepFactory,
            ProtectPipelineListener protectPipelineListener)
        {
            _profilerStepFactory = profilerStepFactory;
            _protectPipelineListener = protectPipelineListener;
        }

        public void BeginRequest(HttpContextBase httpContext, RequestData request)
        {
            // Gives the step name `ProtectPipelineListener_BeginRequest`.
            using (_profilerStepFactory.CreateStep($"{nameof(ProtectPipelineListener)}_{nameof(BeginRequest)}"))
            {
                _protectPipelineListener.BeginRequest(httpContext, request);
            }
        }

        public void EndRequest(HttpContextBase httpContext, RequestData request, ResponseDefinition response)
        {
            using (_profilerStepFactory.CreateStep($"{nameof(ProtectPipelineListener)}_{nameof(EndRequest)}"))
            {
                _protectPipelineListener.EndRequest(httpContext, request, response);
            }
        }
    }
}
