/*
 * Wraps code in profiler steps only when assessment timing is on and a current profiler exists;
 * otherwise it returns one shared do-nothing disposable, so callers can always use a using block.
 * Each method checks AssessEnabled before anything else, so the provider is never asked for a
 * profiler while assessment is off.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    using StackExchange.Profiling;
    using System;
    
    /// <summary>
    /// Decorates and extends the current <see cref="ITelrarioMiniProfilerSensorProvider"/> with custom logic details.
    /// </summary>
    public class ProfilerAssessStepFactory : IProfilerStepFactory
    {
        /// <summary>
        /// Static and shared by every instance: its Dispose does nothing, so the same object can be
        /// handed to every caller without allocating.
        /// </summary>
        private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly IWrappedTimingConfig _wrappedTimingConfig;

        public ProfilerAssessStepFactory(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider, IWrappedTimingConfig wrappedTimingConfig) 
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _wrappedTimingConfig = wrappedTimingConfig;
        }

        public IDisposable CreateStep(string name)
        {
            if (!_wrappedTimingConfig.AssessEnabled)
            {
                return CachedNoOpDisposable;
            }

            var profiler = _telrarioMiniProfilerSensorProvider.Current;
            return profiler == null ? CachedNoOpDisposable : profiler.Step(name);
        }

        public IDisposable CreateStepMinTiming(string name, bool includeChildren = true)
        {
            if (!_wrappedTimingConfig.AssessEnabled)
            {
                return CachedNoOpDisposable;
            }

            var profiler = _telrarioMiniProfilerSensorProvider.Current;
            // StepIf receives the configured MinimumStepTime as its threshold, and includeChildren
            // is passed through unchanged.
            return profiler == null ? CachedNoOpDisposable : profiler.StepIf(name, _wrappedTimingConfig.MinimumStepTime, includeChildren);
        }
    }
}
