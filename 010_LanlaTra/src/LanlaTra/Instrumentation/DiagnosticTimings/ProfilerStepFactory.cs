/*
 * Hands out profiler steps with no per-feature flag, unlike the assess and protect factories. A
 * step depends only on whether the provider yields a current profiler; with
 * TelrarioMiniProfilerSensorProvider that happens only while TimingsEnabled is true.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
	using System;

	public class ProfilerStepFactory : IProfilerStepFactory
	{
		private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();

		private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
		private readonly IWrappedTimingConfig _wrappedTimingConfig;

		public ProfilerStepFactory(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
			IWrappedTimingConfig wrappedTimingConfig)
		{
			_telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
			_wrappedTimingConfig = wrappedTimingConfig;
		}

		public IDisposable CreateStep(string name)
		{
			// A null profiler gives the shared NoOpDisposable, so callers never have to check for
			// null.
			var profiler = _telrarioMiniProfilerSensorProvider.Current;
			if (profiler == null)
			{
				return CachedNoOpDisposable;
			}

			return profiler.Step(name);
		}

		public IDisposable CreateStepMinTiming(string name, bool includeChildren = true)
		{
			var profiler = _telrarioMiniProfilerSensorProvider.Current;
			if (profiler == null)
			{
				return CachedNoOpDisposable;
			}

			// Only MinimumStepTime is read from config here; no enable flag is checked.
			return profiler.StepIf(name, _wrappedTimingConfig.MinimumStepTime, includeChildren);
		}
	}
}
