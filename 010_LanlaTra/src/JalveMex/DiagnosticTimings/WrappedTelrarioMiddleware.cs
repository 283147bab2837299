/*
 * Starts a profiler named after the request's method and path. If a profiler is returned, the
 * wrapped middleware runs, then the profiler is stopped and its diagnostics are logged. Otherwise
 * the middleware runs with no timing, and the request handling is the same in both paths.
 */
using System;
using System.Threading.Tasks;
using LanlaTra.Instrumentation.DiagnosticTimings;
using Microsoft.AspNetCore.Http;

namespace JalveMex.DiagnosticTimings
{
    /// <summary>
    /// Decorates TelrarioMiddleware so each request can be timed when a profiler is available,
    /// without changing the request handling itself.
    /// </summary>
    public class WrappedTelrarioMiddleware
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly TelrarioMiddleware _telrarioMiddleware;

        public WrappedTelrarioMiddleware(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider, TelrarioMiddleware telrarioMiddleware)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _telrarioMiddleware = telrarioMiddleware;
        }

        public async Task Invoke(HttpContext context, Func<Task> next)
        {
            var profiler = _telrarioMiniProfilerSensorProvider.StartNew($"Request {context.Request.Method} {context.Request.Path}");
            // A null profiler means no timing is done for this request.
            if (profiler != null)
            {
                await _telrarioMiddleware.Invoke(context, next);
                // Stopping and logging happen only after Invoke completes normally; if Invoke
                // throws, the exception propagates before either runs.
                await profiler.StopAsync(false);
                _telrarioMiniProfilerSensorProvider.LogPerformanceDiagnostics(profiler);
            }
            else
            {
                await _telrarioMiddleware.Invoke(context, next);
            }
        }
    }
}
