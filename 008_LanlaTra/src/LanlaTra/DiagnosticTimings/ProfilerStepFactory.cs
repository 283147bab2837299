/*
 * Hands out disposable profiler steps with no feature switch of its own. The only gate is the
 * provider's Current, which is null when timings are off or no profiler is active, and in that
 * case the shared do-nothing disposable is returned.
 */
using System;

namespace LanlaTra.DiagnosticTimings
{
    public class ProfilerStepFactory : IProfilerStepFactory
    {
        /// <summary>
        /// Shared across all calls, since disposing it does nothing.
        /// </summary>
        private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly IWrappedTimingConfig _wrappedTimingConfig;

        public ProfilerStepFactory(
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
            IWrappedTimingConfig wrappedTimingConfig)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _wrappedTimingConfig = wrappedTimingConfig;
        }

        public IDisposable CreateStep(string name)
        {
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
            var current = _telrarioMiniProfilerSensorProvider.Current;
            // StepIf receives the configured MinimumStepTime and includeChildren as given.
            return current != null 
                ? current.StepIf(name, _wrappedTimingConfig.MinimumStepTime, includeChildren) 
                : CachedNoOpDisposable;
        }
    }
}
