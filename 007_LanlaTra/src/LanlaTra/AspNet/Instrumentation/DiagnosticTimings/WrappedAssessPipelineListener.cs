/*
 * Times the assess pipeline listener's request hooks. Each hook opens a profiler step named after
 * the wrapped listener and the hook, then forwards the call unchanged. The step is disposed in a
 * finally block, so its timing ends even when the wrapped call throws.
 */
namespace LanlaTra.AspNet.Instrumentation.DiagnosticTimings
{
    using LanlaTra.Instrumentation.DiagnosticTimings;
    using LanlaTra.AspNet.Framework.Pipeline.Listeners;
    using System.Web;
    using LanlaTra.Product.Protect;
    using LanlaTra.Model;
    using LanlaTra.AspNet.Product.Assess;

    public class WrappedAssessPipelineListener : IAspNetPipelineListener
    {
        private readonly IProfilerStepFactory _profilerStepFactory;

        private readonly IAspNetPipelineListener _assessPipelineListener;

        /// <summary>
        /// Takes the concrete ProfilerAssessStepFactory and AssessPipelineListener but keeps them
        /// only through their interfaces.
        /// </summary>
        public WrappedAssessPipelineListener(
            ProfilerAssessStepFactory profilerStepFactory,
            AssessPipelineListener assessPipelineListener)
        {
            _profilerStepFactory = profilerStepFactory;
            _assessPipelineListener = assessPipelineListener;
        }

        public void BeginRequest(HttpContextBase httpContext, ProtectInfo protectInfo)
        {
            // Produces the step name AssessPipelineListener_BeginRequest. The null-conditional
            // dispose below lets CreateStep return null, and the hook still runs.
            var profilerStep = _profilerStepFactory.CreateStep(nameof(AssessPipelineListener) + "_" + nameof(BeginRequest));

            try
            {
                _assessPipelineListener.BeginRequest(httpContext, protectInfo);
            }
            finally
            {
                profilerStep?.Dispose();
            }
        }

        public void EndRequest(HttpContextBase httpContext, ProtectInfo protectInfo, ResponseDefinition response)
        {
            // Produces AssessPipelineListener_EndRequest, so each hook is timed under its own step
            // name.
            var profilerStep = _profilerStepFactory.CreateStep(nameof(AssessPipelineListener) + "_" + nameof(EndRequest));

            try
            {
                _assessPipelineListener.EndRequest(httpContext, protectInfo, response);
            }
            finally
            {
                profilerStep?.Dispose();
            }
        }
    }
}
