/*
 * Builds a TelrarioMiniProfilerTimer per request from a shared provider and config, so callers
 * need only the profiler and a request label. Each timer starts ticking as soon as it is built.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{

	public class TelrarioMiniProfilerTimerFactory
	{
		private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
		private readonly IWrappedTimingConfig _wrappedTimingConfig;

		public TelrarioMiniProfilerTimerFactory(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
			IWrappedTimingConfig wrappedTimingConfig)
		{
			_telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
			_wrappedTimingConfig = wrappedTimingConfig;
		}

		public TelrarioMiniProfilerTimer StartTimer(TelrarioMiniProfiler profiler, string requestInfo)
		{
			// The returned timer is already running, and the caller owns it and must dispose it.
			return new TelrarioMiniProfilerTimer(_telrarioMiniProfilerSensorProvider, _wrappedTimingConfig, profiler, requestInfo);
		}
	}
}
