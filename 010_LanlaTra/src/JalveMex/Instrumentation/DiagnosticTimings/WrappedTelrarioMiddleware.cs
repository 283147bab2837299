/*
 * Runs TelrarioMiddleware for each request inside an optional profiler session. When no profiler
 * is returned, the request passes straight through. Otherwise, after the inner middleware
 * finishes, the profiler is stopped and its diagnostics are logged. A positive in-flight interval
 * also wraps that work in a timer tied to the profiler.
 */
using System;
using System.Threading.Tasks;
using LanlaTra.Instrumentation.DiagnosticTimings;
using JalveMex.Framework;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Decorator over TelrarioMiddleware that records a per-request profiler session around the
    /// real middleware and logs its diagnostics once the request finishes.
    /// </summary>
    public class WrappedTelrarioMiddleware
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly TelrarioMiddleware _telrarioMiddleware;
        private readonly IWrappedTimingConfig _wrappedTimingConfig;
        private readonly TelrarioMiniProfilerTimerFactory _telrarioMiniProfilerTimerFactory;

        public WrappedTelrarioMiddleware(
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
            TelrarioMiddleware telrarioMiddleware,
            IWrappedTimingConfig wrappedTimingConfig,
            TelrarioMiniProfilerTimerFactory telrarioMiniProfilerTimerFactory)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _telrarioMiddleware = telrarioMiddleware;
            _wrappedTimingConfig = wrappedTimingConfig;
            _telrarioMiniProfilerTimerFactory = telrarioMiniProfilerTimerFactory;
        }

        public async Task Invoke(HttpContext context, Func<Task> next)
        {
            // The session name combines method and path, for example "Request GET /home".
            var profiler = _telrarioMiniProfilerSensorProvider.StartNew($"Request {context.Request.Method} {context.Request.Path}");

            // A null profiler means no session was started, so nothing is stopped or logged.
            if (profiler == null)
            {
                await _telrarioMiddleware.Invoke(context, next);
            }
            else if (_wrappedTimingConfig.InFlightTimerIntervalMs > 0)
            {
                // The timer is disposed only after the profiler has been stopped and its
                // diagnostics logged.
                using (_telrarioMiniProfilerTimerFactory.StartTimer(profiler, $"{context.Request.Method} {context.Request.Path}"))
                {
                    // If the inner middleware throws, StopAsync and the logging are skipped in
                    // both profiled branches; in this branch the timer is still disposed.
                    await _telrarioMiddleware.Invoke(context, next);
                    await profiler.StopAsync();
                    _telrarioMiniProfilerSensorProvider.LogPerformanceDiagnostics(profiler);
                }
            }
            else
            {
                await _telrarioMiddleware.Invoke(context, next);
                await profiler.StopAsync();
                _telrarioMiniProfilerSensorProvider.LogPerformanceDiagnostics(profiler);
            }
        }
    }
}
