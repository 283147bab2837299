/*
 * Hands out profiler steps for protect-mode work, but only while ProtectEnabled is set and the
 * sensor provider reports a current profiler. In every other case it returns a single shared no-op
 * disposable, so callers can write the same using block whether or not timing happens.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    using StackExchange.Profiling;
    using System;
    
    /// <summary>
    /// Decorates and extends the current <see cref="ITelrarioMiniProfilerSensorProvider"/> with custom logic details.
    /// </summary>
    public class ProfilerProtectStepFactory : IProfilerStepFactory
    {
        /// <summary>
        /// One static no-op object serves all calls, because disposing it has no effect and it
        /// holds no per-call state.
        /// </summary>
        private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly IWrappedTimingConfig _wrappedTimingConfig;

        public ProfilerProtectStepFactory(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider, IWrappedTimingConfig wrappedTimingConfig)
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

            var profiler = _telrarioMiniProfilerSensorProvider.Current;
            return profiler == null ? CachedNoOpDisposable : profiler.Step(name);
        }

        public IDisposable CreateStepMinTiming(string name, bool includeChildren = true)
        {
            if (!_wrappedTimingConfig.ProtectEnabled)
            {
                return CachedNoOpDisposable;
            }

            var profiler = _telrarioMiniProfilerSensorProvider.Current;
            // The config's MinimumStepTime is the threshold given to StepIf, and includeChildren
            // is forwarded as the caller set it.
            return profiler == null ? CachedNoOpDisposable : profiler.StepIf(name, _wrappedTimingConfig.MinimumStepTime, includeChildren);
        }
    }
}
