/*
 * Hands out profiler steps for assess code. A caller gets the current profiler's step only when
 * AssessEnabled is true and the provider yields a current profiler; otherwise it gets one shared
 * NoOpDisposable, so a using block can wrap the code either way.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
	using System;

	public class ProfilerAssessStepFactory : IProfilerStepFactory
	{
		private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();

		private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
		private readonly IWrappedTimingConfig _wrappedTimingConfig;

		public ProfilerAssessStepFactory(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
			IWrappedTimingConfig wrappedTimingConfig)
		{
			_telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
			_wrappedTimingConfig = wrappedTimingConfig;
		}

		public IDisposable CreateStep(string name)
		{
			// The flag is checked before the provider is touched, so with assess timing off the
			// current profiler is never read.
			if (!_wrappedTimingConfig.AssessEnabled)
			{
				return CachedNoOpDisposable;
			}

			var profiler = _telrarioMiniProfilerSensorProvider.Current;
			if (profiler == null)
			{
				return CachedNoOpDisposable;
			}

			return profiler.Step(name);
		}

		public IDisposable CreateStepMinTiming(string name, bool includeChildren = true)
		{
			if (!_wrappedTimingConfig.AssessEnabled)
			{
				return CachedNoOpDisposable;
			}

			var profiler = _telrarioMiniProfilerSensorProvider.Current;
			if (profiler == null)
			{
				return CachedNoOpDisposable;
			}

			// MinimumStepTime from config and includeChildren are passed straight to StepIf, which
			// decides what is recorded.
			return profiler.StepIf(name, _wrappedTimingConfig.MinimumStepTime, includeChildren);
		}
	}
}
