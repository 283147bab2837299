/*
 * Decides on each call whether a named profiler step is opened for Assess work. A real step is
 * opened only when the wrapped config has both timings and Assess enabled; otherwise the caller
 * gets a shared do-nothing disposable, so a using block works either way.
 */
using System;

namespace LanlaTra.DiagnosticTimings
{
	public class ProfilerAssessStepFactory : IProfilerStepFactory
	{
		/// <summary>
		/// There is one instance per class, so disabled calls allocate nothing.
		/// </summary>
		private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();
		private readonly IWrappedTimingConfig _wrappedTimingConfig;

		public ProfilerAssessStepFactory(IWrappedTimingConfig wrappedTimingConfig)
		{
			_wrappedTimingConfig = wrappedTimingConfig;
		}

		public IDisposable CreateStep(string name)
		{
			return _wrappedTimingConfig.TimingsEnabled && _wrappedTimingConfig.AssessEnabled
				? TelrarioMiniProfiler.Current.Step(name)
				: CachedNoOpDisposable;
		}

		public IDisposable CreateStepMinTiming(string name, bool includeChildren = true)
		{
			return _wrappedTimingConfig.TimingsEnabled && _wrappedTimingConfig.AssessEnabled
				? TelrarioMiniProfiler.Current.StepIf(name, _wrappedTimingConfig.MinimumStepTime, includeChildren)
				: CachedNoOpDisposable;
		}
	}
}
