/*
 * Uses the same gate as the Assess factory, but keyed on ProtectEnabled. A real profiler step is
 * opened only when timings and Protect are both on, and callers dispose whatever is returned to
 * close it.
 */
using System;

namespace LanlaTra.DiagnosticTimings
{
	public class ProfilerProtectStepFactory : IProfilerStepFactory
	{
		private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();
		private readonly IWrappedTimingConfig _wrappedTimingConfig;

		public ProfilerProtectStepFactory(IWrappedTimingConfig wrappedTimingConfig)
		{
			_wrappedTimingConfig = wrappedTimingConfig;
		}

		public IDisposable CreateStep(string name)
		{
			return _wrappedTimingConfig.TimingsEnabled && _wrappedTimingConfig.ProtectEnabled
				? TelrarioMiniProfiler.Current.Step(name)
				: CachedNoOpDisposable;
		}

		/// <summary>
		/// includeChildren defaults to true here, unlike the StepIf extension, where it defaults to
		/// false.
		/// </summary>
		public IDisposable CreateStepMinTiming(string name, bool includeChildren = true)
		{
			return _wrappedTimingConfig.TimingsEnabled && _wrappedTimingConfig.ProtectEnabled
				? TelrarioMiniProfiler.Current.StepIf(name, _wrappedTimingConfig.MinimumStepTime, includeChildren)
				: CachedNoOpDisposable;
		}
	}
}
