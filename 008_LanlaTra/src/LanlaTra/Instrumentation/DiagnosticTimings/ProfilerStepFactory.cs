/*
 * Wraps code in profiler steps whenever the sensor provider has a current profiler, with no
 * feature flag of its own; the config is read only for MinimumStepTime. A missing profiler yields
 * one shared do-nothing disposable.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    using StackExchange.Profiling;
    using System;
    
    /// <summary>
    /// Decorates and extends the current <see cref="ITelrarioMiniProfilerSensorProvider"/> with custom logic details.
    /// </summary>
    public class ProfilerStepFactory : IProfilerStepFactory
    {
        /// <summary>
        /// One static instance serves every caller, since disposing it has no effect.
        /// </summary>
        private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly IWrappedTimingConfig _wrappedTimingConfig;

        public ProfilerStepFactory(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider, IWrappedTimingConfig wrappedTimingConfig) 
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _wrappedTimingConfig = wrappedTimingConfig;
        }

        public IDisposable CreateStep(string name)
        {
            var profiler = _telrarioMiniProfilerSensorProvider.Current;
            return profiler == null ? CachedNoOpDisposable : profiler.Step(name);
        }

        public IDisposable CreateStepMinTiming(string name, bool includeChildren = true)
        {
            var profiler = _telrarioMiniProfilerSensorProvider.Current;
            // A null Current, which the provider in this document returns while timings are
            // disabled, falls through to the shared no-op.
            return profiler == null ? CachedNoOpDisposable : profiler.StepIf(name, _wrappedTimingConfig.MinimumStepTime, includeChildren);
        }
    }
}
