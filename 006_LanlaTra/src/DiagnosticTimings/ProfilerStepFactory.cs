/*
 * Opens profiler steps whenever timings are enabled, with no Assess or Protect check, and
 * otherwise returns one cached do-nothing disposable.
 */
using System;

namespace LanlaTra.DiagnosticTimings
{
	public class ProfilerStepFactory : IProfilerStepFactory
	{
		private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();
		private readonly IWrappedTimingConfig _wrappedTimingConfig;

		public ProfilerStepFactory(IWrappedTimingConfig wrappedTimingConfig)
		{
			_wrappedTimingConfig = wrappedTimingConfig;
		}

		public IDisposable CreateStep(string name)
		{
			return _wrappedTimingConfig.TimingsEnabled
				? TelrarioMiniProfiler.Current.Step(name)
				: CachedNoOpDisposable;
		}

		public IDisposable CreateStepMinTiming(string name, bool includeChildren = true)
		{
			// MinimumStepTime from the config is passed as StepIf's minimum save time, so the
			// threshold is set globally rather than per call.
			return _wrappedTimingConfig.TimingsEnabled
				? TelrarioMiniProfiler.Current.StepIf(name, _wrappedTimingConfig.MinimumStepTime, includeChildren)
				: CachedNoOpDisposable;
		}
	}
}
