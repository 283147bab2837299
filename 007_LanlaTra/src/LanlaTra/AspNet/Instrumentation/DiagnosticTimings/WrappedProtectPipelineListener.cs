/*
 * Wraps the Protect pipeline listener so that each BeginRequest and EndRequest runs inside a named
 * profiler step. When both protect.enable and the performance-metrics feature flag are on, it also
 * brackets the request with Protect request timings. Those timings start before the inner
 * BeginRequest and end after the inner EndRequest, so the recorded span covers the listener's own
 * work at both ends.
 */
using DalteNo.Configurations;
using LanlaTra.AspNet.Framework.Pipeline.Listeners;
using LanlaTra.AspNet.Product.Protect;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Product.Protect;
using LanlaTra.Telemetry.Performance;
using System.Web;

namespace LanlaTra.AspNet.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Provides an injectable type to be wrapped over the <see cref="ProtectPipelineListener"/> for diagnostic timings.
    /// </summary>
    public class WrappedProtectPipelineListener : IAspNetPipelineListener
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly IAspNetPipelineListener _protectPipelineListener;
        private readonly IProtectRequestTimings _protectRequestTimings;
        /// <summary>
        /// Read once in the constructor. Later configuration changes are not picked up, unlike
        /// components that subscribe to ConfigChanged.
        /// </summary>
        private readonly bool _performanceTimingsEnabled;

        /// <summary>
        /// Initializes a new instance of the <see cref="WrappedProtectPipelineListener"/> class.
        /// </summary>
        /// <param name="profilerStepFactory">
        ///     <see cref="ProfilerProtectStepFactory"/>.
        /// </param>
        /// <param name="protectPipelineListener"><see cref="ProtectPipelineListener"/>.</param>
        /// <param name="protectRequestTimings"><see cref="IProtectRequestTimings"/>.</param>
        /// <param name="configuration"><see cref="IConfiguration"/>.</param>
        public WrappedProtectPipelineListener(
            ProfilerProtectStepFactory profilerStepFactory,
            ProtectPipelineListener protectPipelineListener,
            IProtectRequestTimings protectRequestTimings,
            IConfiguration configuration)
        {
            _profilerStepFactory = profilerStepFactory;
            _protectPipelineListener = protectPipelineListener;
            _protectRequestTimings = protectRequestTimings;
            // Both settings must be true; with protect off, && skips reading the feature flag.
            _performanceTimingsEnabled = configuration.GetBoolValue("protect.enable")
                                         && configuration.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
        }

        /// <see cref="IAspNetPipelineListener"/>
        public void BeginRequest(HttpContextBase httpContext, ProtectInfo protectInfo)
        {
            if (_performanceTimingsEnabled)
            {
                // Started before the profiler step, so the Protect timing includes the listener's
                // begin work.
                _protectRequestTimings.BeginRequest(protectInfo);
            }

            using (_profilerStepFactory.CreateStep("ProtectPipelineListener_BeginRequest"))
            {
                _protectPipelineListener.BeginRequest(httpContext, protectInfo);
            }
        }

        /// <see cref="IAspNetPipelineListener"/>
        public void EndRequest(HttpContextBase httpContext, ProtectInfo protectInfo, ResponseDefinition response)
        {
            // The inner EndRequest is timed first and the Protect timing is closed afterwards, the
            // reverse of the begin order.
            using (_profilerStepFactory.CreateStep("ProtectPipelineListener_EndRequest"))
            {
                _protectPipelineListener.EndRequest(httpContext, protectInfo, response);
            }

            if (_performanceTimingsEnabled)
            {
                _protectRequestTimings.EndRequest(protectInfo);
            }
        }
    }
}
