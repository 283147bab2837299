using LanlaTra.Instrumentation.DiagnosticTimings;
using Microsoft.Owin;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using OwinContext = System.Collections.Generic.IDictionary<string, object>;

namespace LanlaTra.Owin.DiagnosticTimings
{
    /// <summary>
    /// Wraps the Telrario middleware so each request can be timed when a profiler is available, and
    /// passes requests straight through otherwise.
    /// </summary>
    public class WrappedTelrarioOwinMiddleware
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;

        private readonly TelrarioOwinMiddleware _telrarioMiddleware;

        public WrappedTelrarioOwinMiddleware(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider, TelrarioOwinMiddleware telrarioMiddleware)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _telrarioMiddleware = telrarioMiddleware;
        }

        public async Task Invoke(Func<OwinContext, Task> next, OwinContext context)
        {
            IOwinContext owinContext = new Microsoft.Owin.OwinContext(context);

            // The timing is named by request method and path, for example "Request GET /home". A
            // null profiler means no timing for this request.
            TelrarioMiniProfiler profiler = _telrarioMiniProfilerSensorProvider.StartNew("Request " + owinContext.Request.Method + " " + owinContext.Request.Path);

            if (profiler != null)
            {
                // Timing covers the Telrario middleware and everything downstream of it through
                // next.
                await _telrarioMiddleware.Invoke(next, context);

                await profiler.StopAsync(false);

                // Runs only after the profiler has been stopped.
                _telrarioMiniProfilerSensorProvider.LogPerformanceDiagnostics(profiler);
            }
            else
            {
                await _telrarioMiddleware.Invoke(next, context);
            }
        }
    }
}
