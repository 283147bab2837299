/*
 * Builds in-flight diagnostic timers that share the provider and config given at construction, so
 * callers only supply the profiler and a request label.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    using StackExchange.Profiling;

    /// <summary>
    /// Decorates and extends the current <see cref="ITelrarioMiniProfilerSensorProvider"/> with custom logic details.
    /// </summary>
    public class TelrarioMiniProfilerTimerFactory
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly IWrappedTimingConfig _wrappedTimingConfig;

        public TelrarioMiniProfilerTimerFactory(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider, IWrappedTimingConfig wrappedTimingConfig)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _wrappedTimingConfig = wrappedTimingConfig;
        }

        /// <summary>
        /// The returned timer starts firing as soon as it is built; the caller owns it and must
        /// dispose it to stop further callbacks.
        /// </summary>
        public TelrarioMiniProfilerTimer StartTimer(TelrarioMiniProfiler profiler, string requestInfo)
        {
            return new TelrarioMiniProfilerTimer(_telrarioMiniProfilerSensorProvider, _wrappedTimingConfig, profiler, requestInfo);
        }
    }
}
