/*
 * Decorates the pipeline module with profiler timing. BeginRequest starts a profiler named after
 * the HTTP method and raw URL and attaches it to the request's thread context. It then optionally
 * starts an in-flight timer, times the inner BeginRequest, and opens a "User Code" step that stays
 * open until EndRequest. EndRequest closes that step, times the inner EndRequest, stops the
 * profiler, disposes the timer and logs the diagnostics. When no profiler is available, the inner
 * module is still called, only untimed.
 */
using LanlaTra.AspNet.Framework.Pipeline;
using LanlaTra.AspNet.Framework.Threading;
using LanlaTra.Instrumentation.DiagnosticTimings;
using System;
using System.Web;

namespace LanlaTra.AspNet.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Provides an injectable type to be wrapped over the <see cref="PipelineHttpModule"/> for diagnostic timings.
    /// </summary>
    public class WrappedPipelineHttpModule : IPipelineHttpModule
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly IWrappedTimingConfig _wrappedTimingConfig;
        private readonly IThreadContextMap _threadContextMap;
        private readonly IPipelineHttpModule _pipelineHttpModule;
        private readonly TelrarioMiniProfilerTimerFactory _telrarioMiniProfilerTimerFactory;

        /// <summary>
        /// The open user-code step and the in-flight timer are kept on the instance between calls,
        /// so a request's BeginRequest and EndRequest must reach the same instance in that order.
        /// </summary>
        private IDisposable _userCodeTiming;
        private TelrarioMiniProfilerTimer _timer;

        /// <summary>
        /// Initializes a new instance of the <see cref="WrappedPipelineHttpModule"/> class.
        /// </summary>
        /// <param name="telrarioMiniProfilerSensorProvider"><see cref="ITelrarioMiniProfilerSensorProvider"/>.</param>
        /// <param name="wrappedTimingConfig"><see cref="IWrappedTimingConfig"/>.</param>
        /// <param name="threadContextMap"><see cref="IThreadContextMap"/>.</param>
        /// <param name="pipelineHttpModule"><see cref="PipelineHttpModule"/>.</param>
        /// <param name="telrarioMiniProfilerTimerFactory"><see cref="TelrarioMiniProfilerTimerFactory"/>.</param>
        public WrappedPipelineHttpModule(
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
            IWrappedTimingConfig wrappedTimingConfig,
            IThreadContextMap threadContextMap,
            PipelineHttpModule pipelineHttpModule,
            TelrarioMiniProfilerTimerFactory telrarioMiniProfilerTimerFactory)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _wrappedTimingConfig = wrappedTimingConfig;
            _threadContextMap = threadContextMap;
            _pipelineHttpModule = pipelineHttpModule;
            _telrarioMiniProfilerTimerFactory = telrarioMiniProfilerTimerFactory;
        }

        /// <see cref="IPipelineHttpModule"/>
        public void BeginRequest(object key, HttpContextBase httpContext)
        {
            // StartNew may return null; the request then proceeds with no timing at all.
            var profiler = _telrarioMiniProfilerSensorProvider.StartNew($"Request {httpContext.Request.HttpMethod} {httpContext.Request.Unvalidated.RawUrl}");

            if (profiler == null)
            {
                _pipelineHttpModule.BeginRequest(key, httpContext);
                return;
            }

            // A missing thread context is tolerated; the profiler is then simply not attached to
            // it.
            if (_threadContextMap.TryGetValue(key, out var threadContext))
            {
                threadContext.CurrentProfiler = profiler;
            }

            // An interval of zero or less skips the in-flight timer and leaves _timer as it was.
            if (_wrappedTimingConfig.InFlightTimerIntervalMs > 0)
            {
                _timer = _telrarioMiniProfilerTimerFactory.StartTimer(profiler, httpContext.Request.HttpMethod + " " + httpContext.Request.Unvalidated.RawUrl);
            }

            using (profiler.Step("PipelineHttpModule_BeginRequest"))
            {
                _pipelineHttpModule.BeginRequest(key, httpContext);
            }

            // This is not in a using block because the step must span the application's handling
            // of the request; EndRequest disposes it.
            _userCodeTiming = profiler.Step("User Code " + httpContext.Request.Unvalidated.RawUrl);
        }

        /// <see cref="IPipelineHttpModule"/>
        public void RequestMapped(object handler)
        {
            var profiler = _telrarioMiniProfilerSensorProvider.Current;

            // With no current profiler the null-conditional yields a null resource, which using
            // accepts, so RequestMapped then runs untimed. StepIf receives the configured minimum
            // step time.
            using (profiler?.StepIf("PipelineHttpModule_RequestMapped", _wrappedTimingConfig.MinimumStepTime))
            {
                _pipelineHttpModule.RequestMapped(handler);
            }
        }

        /// <see cref="IPipelineHttpModule"/>
        public void EndRequest(object key, HttpContextBase httpContext)
        {
            // This takes Current rather than the profiler created in BeginRequest, so EndRequest
            // times and logs only if a profiler is still current.
            var profiler = _telrarioMiniProfilerSensorProvider.Current;

            if (profiler == null)
            {
                _pipelineHttpModule.EndRequest(key, httpContext);
                return;
            }

            // Closed before the EndRequest step, so the user-code time excludes the module's own
            // end work.
            _userCodeTiming?.Dispose();

            using (profiler.Step("PipelineHttpModule_EndRequest"))
            {
                _pipelineHttpModule.EndRequest(key, httpContext);
            }

            // Stopped before the timer is disposed and the diagnostics are logged, so the logged
            // profile already contains the EndRequest step.
            profiler.Stop(false);

            _timer?.Dispose();

            _telrarioMiniProfilerSensorProvider.LogPerformanceDiagnostics(profiler);
        }
    }
}
