/*
 * Wraps the main pipeline module so that a whole request is profiled from begin to end.
 * `BeginRequest` starts a new profiler, attaches it to the thread context for the key, and times
 * the inner begin call. It then opens a "User Code" step that stays open until `EndRequest` closes
 * it. `EndRequest` times the inner end call, stops the profiler and hands it to the provider for
 * diagnostics logging. When no profiler is available, both methods just forward to the inner
 * module.
 */
#pragma warning disable 1591

using LanlaTra.AspNet.Pipeline;
using LanlaTra.AspNet.Threading;
using LanlaTra.Instrumentation.DiagnosticTimings;
using System;
using System.Web;

namespace LanlaTra.AspNet.DiagnosticTimings
{
    public class WrappedPipelineHttpModule : IPipelineHttpModule
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly IWrappedTimingConfig _wrappedTimingConfig;
        private readonly IThreadContextMap _threadContextMap;
        private readonly IPipelineHttpModule _pipelineHttpModule;
        /// <summary>
        /// Set by `BeginRequest` and disposed by `EndRequest`, so these two calls must pair up on
        /// the same instance for the user-code step to close.
        /// </summary>
        private IDisposable _userCodeTiming;

        public WrappedPipelineHttpModule(
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
            IWrappedTimingConfig wrappedTimingConfig,
            IThreadContextMap threadContextMap,
            PipelineHttpModule pipelineHttpModule)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _wrappedTimingConfig = wrappedTimingConfig;
            _threadContextMap = threadContextMap;
            _pipelineHttpModule = pipelineHttpModule;
        }

        public void BeginRequest(object key, HttpContextBase httpContext)
        {
            // The profiler label combines method and raw URL, for example "Request GET
            // /home?id=1". `Unvalidated` reads the URL without triggering request validation.
            var newTelrarioProfiler = _telrarioMiniProfilerSensorProvider.StartNew($"Request {httpContext.Request.HttpMethod} {httpContext.Request.Unvalidated.RawUrl}");

            // A null profiler means profiling is not running for this request, so the inner module
            // still gets its call, just untimed, and no user-code step is opened.
            if (newTelrarioProfiler == null)
            {
                _pipelineHttpModule.BeginRequest(key, httpContext);
                return;
            }

            // When the thread context for this key exists, the profiler is stored on it so that
            // later work on that context can find it. When there is no context, this step is
            // skipped.
            if (_threadContextMap.TryGetValue(key, out var context))
            {
                context.CurrentProfiler = newTelrarioProfiler;
            }

            using (newTelrarioProfiler.Step($"{nameof(PipelineHttpModule)}_{nameof(BeginRequest)}"))
            {
                _pipelineHttpModule.BeginRequest(key, httpContext);
            }

            // Opened here but not disposed here. It measures the time between the end of pipeline
            // begin-handling and the start of `EndRequest`.
            _userCodeTiming = newTelrarioProfiler.Step($"User Code {httpContext.Request.Unvalidated.RawUrl}");
        }

        public void RequestMapped(object handler)
        {
            var currentTelrarioProfiler = _telrarioMiniProfilerSensorProvider.Current;

            // `?.` yields null when there is no current profiler, and `using` on null is allowed,
            // so the inner call still runs. `StepIf` is given the configured minimum step time.
            using (currentTelrarioProfiler?.StepIf($"{nameof(PipelineHttpModule)}_{nameof(RequestMapped)}", _wrappedTimingConfig.MinimumStepTime))
            {
                _pipelineHttpModule.RequestMapped(handler);
            }
        }

        public void EndRequest(object key, HttpContextBase httpContext)
        {
            var currentTelrarioProfiler = _telrarioMiniProfilerSensorProvider.Current;

            // No current profiler means nothing was started or it is gone, so only the inner
            // module is called and nothing is stopped or logged.
            if (currentTelrarioProfiler == null)
            {
                _pipelineHttpModule.EndRequest(key, httpContext);
                return;
            }

            // Closing the user-code step first keeps its time separate from the `EndRequest` step
            // that follows.
            _userCodeTiming?.Dispose();

            using (currentTelrarioProfiler.Step($"{nameof(PipelineHttpModule)}_{nameof(EndRequest)}"))
            {
                _pipelineHttpModule.EndRequest(key, httpContext);
            }

            // The profiler is stopped only after all steps have been disposed, and only then
            // passed on for diagnostics logging.
            currentTelrarioProfiler.Stop();

            _telrarioMiniProfilerSensorProvider.LogPerformanceDiagnostics(currentTelrarioProfiler);
        }
    }
}
