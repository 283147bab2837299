/*
 * Times each OWIN request around the inner Telrario middleware call. Invoke wraps the raw
 * environment dictionary in an OwinContext only to read the method and path, then asks the sensor
 * provider for a profiler named after them. When a profiler comes back, it runs the inner
 * middleware, stops the profiler while keeping its results, and logs diagnostics. A positive
 * in-flight interval also keeps a timer from the factory running around those steps. When no
 * profiler is returned, the request passes to the inner middleware untimed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Owin.Framework;

namespace LanlaTra.Owin.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Wraps the TelrarioMiddleware with utilities for timing diagnostics.
    /// </summary>
    public class WrappedTelrarioOwinMiddleware
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;

        private readonly TelrarioOwinMiddleware _telrarioMiddleware;
        /// <summary>
        /// Supplies InFlightTimerIntervalMs, which selects whether a timer runs alongside the
        /// profiler.
        /// </summary>
        private readonly IWrappedTimingConfig _wrappedTimingConfig;
        private readonly TelrarioMiniProfilerTimerFactory _telrarioMiniProfilerTimerFactory;

        /// <summary>
        /// Creates a new instance of the WrappedTelrarioOwinMiddleware.
        /// </summary>
        /// <param name="telrarioMiniProfilerSensorProvider"></param>
        /// <param name="telrarioMiddleware"></param>
        /// <param name="wrappedTimingConfig"></param>
        /// <param name="telrarioMiniProfilerTimerFactory"></param>
        public WrappedTelrarioOwinMiddleware(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
            TelrarioOwinMiddleware telrarioMiddleware,
            IWrappedTimingConfig wrappedTimingConfig,
            TelrarioMiniProfilerTimerFactory telrarioMiniProfilerTimerFactory)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _telrarioMiddleware = telrarioMiddleware;
            _wrappedTimingConfig = wrappedTimingConfig;
            _telrarioMiniProfilerTimerFactory = telrarioMiniProfilerTimerFactory;
        }

        /// <summary>
        /// Invokes the TelrarioMiddleware wrapped with timing utilities.
        /// </summary>
        /// <param name="next">The Func representing the next step.</param>
        /// <param name="context">The OwinContext.</param>
        /// <returns>An awaitable Task.</returns>
        public async Task Invoke(Func<IDictionary<string, object>, Task> next, IDictionary<string, object> context)
        {
            // Built over the same environment dictionary that is passed on; it serves only to name
            // the profiler and timer.
            Microsoft.Owin.IOwinContext owinContext = new Microsoft.Owin.OwinContext(context);
            var telrarioMiniProfiler =
                _telrarioMiniProfilerSensorProvider.StartNew(
                    $"Request {owinContext.Request.Method} {owinContext.Request.Path}");
            // A null profiler means this request is not timed, but the else branch still calls the
            // inner middleware so the pipeline continues.
            if (telrarioMiniProfiler != null)
            {
                // Zero or negative disables the in-flight timer: 0 takes this branch, while 500
                // takes the timer branch.
                if(this._wrappedTimingConfig.InFlightTimerIntervalMs <= 0)
                {
                    await _telrarioMiddleware.Invoke(next, context).ConfigureAwait(continueOnCapturedContext: false);
                    // Stopping after the awaited inner call makes the measurement cover all
                    // downstream middleware; if that call throws, stopping and logging are
                    // skipped.
                    await telrarioMiniProfiler.StopAsync(discardResults: false).ConfigureAwait(continueOnCapturedContext: false);
                    this._telrarioMiniProfilerSensorProvider.LogPerformanceDiagnostics(telrarioMiniProfiler, false);
                }
                else
                {
                    // The using block disposes the timer after stopping and logging, and also when
                    // the inner call throws.
                    using (var telrarioMiniProfilerTimer = _telrarioMiniProfilerTimerFactory.StartTimer(
                        telrarioMiniProfiler,
                        $"{owinContext.Request.Method} {owinContext.Request.Path}"))
                    {
                        await _telrarioMiddleware.Invoke(next, context).ConfigureAwait(continueOnCapturedContext: false);
                        await telrarioMiniProfiler.StopAsync(discardResults: false).ConfigureAwait(continueOnCapturedContext: false);
                        this._telrarioMiniProfilerSensorProvider.LogPerformanceDiagnostics(telrarioMiniProfiler, false);
                    }
                }
            }
            else
            {
                // Untimed path: the request is forwarded unchanged.
                await _telrarioMiddleware.Invoke(next, context).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }
}
