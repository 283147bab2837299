/*
 * Decorates the assess pipeline listener so that each callback it receives runs inside a profiler
 * step. Each method opens a step, forwards its arguments unchanged, and closes the step when the
 * `using` block ends. The step ends whether the inner call returns or throws, so its timing covers
 * just that call.
 */
#pragma warning disable 1591

using System.Web;
using LanlaTra.AspNet.Assess;
using LanlaTra.AspNet.Pipeline.Listeners;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet.DiagnosticTimings
{
    public class WrappedAssessPipelineListener : IAspNetPipelineListener
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly IAspNetPipelineListener _assessPipelineListener;

        /// <summary>
        /// Takes the concrete assess step factory and the concrete listener, so the container must
        /// supply exactly these types, but stores them behind their interfaces.
        /// </summary>
        public WrappedAssessPipelineListener(
            ProfilerAssessStepFactory profilerStepFactory,
            AssessPipelineListener assessPipelineListener)
        {
            _profilerStepFactory = profilerStepFactory;
            _assessPipelineListener = assessPipelineListener;
        }

        public void BeginRequest(HttpContextBase httpContext, RequestData request)
        {
            // The step name is built from the wrapped type and method, giving
            // `AssessPipelineListener_BeginRequest`.
            using (_profilerStepFactory.CreateStep($"{nameof(AssessPipelineListener)}_{nameof(BeginRequest)}"))
            {
                _assessPipelineListener.BeginRequest(httpContext, request);
            }
        }

        public void EndRequest(HttpContextBase httpContext, RequestData request, ResponseDefinition response)
        {
            using (_profilerStepFactory.CreateStep($"{nameof(AssessPipelineListener)}_{nameof(EndRequest)}"))
            {
                _assessPipelineListener.EndRequest(httpContext, request, response);
            }
        }
    }
}
