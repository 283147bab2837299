/*
 * Hands out disposable profiler steps for protect code, gated by two switches: ProtectEnabled here
 * and TimingsEnabled inside the provider's Current, which yields null when timings are off. When
 * either switch is off or no profiler is active, callers get one shared do-nothing disposable, so
 * a using block around the timed code works unchanged.
 */
using System;

namespace LanlaTra.DiagnosticTimings
{
    public class ProfilerProtectStepFactory : IProfilerStepFactory
    {
        /// <summary>
        /// This one static instance is returned to every caller. Its Dispose does nothing, so
        /// sharing it avoids an allocation per call.
        /// </summary>
        private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly IWrappedTimingConfig _wrappedTimingConfig;

        public ProfilerProtectStepFactory(
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
            IWrappedTimingConfig wrappedTimingConfig)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _wrappedTimingConfig = wrappedTimingConfig;
        }

        public IDisposable CreateStep(string name)
        {
            if (!_wrappedTimingConfig.ProtectEnabled)
            {
                return CachedNoOpDisposable;
            }

            var current = _telrarioMiniProfilerSensorProvider.Current;

            return current != null
                ? current.Step(name)
                : CachedNoOpDisposable;
        }

        /// <summary>
        /// Profiler step that only logs if the step takes longer than performance_timings.minimum_step_time_ms
        /// </summary>
        public IDisposable CreateStepMinTiming(string name, bool includeChildren = true)
        {
            if (!_wrappedTimingConfig.ProtectEnabled)
            {
                return CachedNoOpDisposable;
            }

            var current = _telrarioMiniProfilerSensorProvider.Current;

            // StepIf receives the configured MinimumStepTime as its threshold, and includeChildren
            // is passed through as given (true by default).
            return current != null
                ? current.StepIf(name, _wrappedTimingConfig.MinimumStepTime, includeChildren)
                : CachedNoOpDisposable;
        }
    }
}
