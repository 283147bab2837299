/*
 * Logs in-flight performance diagnostics for one request's profiler on a repeating background
 * timer. Each tick calls the provider's LogPerformanceDiagnostics with inFlightTimings true. The
 * timer stops itself once MaxInFlightTimerCallbacks is exceeded. Dispose releases the timer, and
 * the owner must call it when the request ends.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
	using DalteNo.Logs;
	using NLog;
	using System;
	using System.Threading;

	public class TelrarioMiniProfilerTimer : IDisposable
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TelrarioMiniProfilerTimer));

		private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
		private readonly IWrappedTimingConfig _wrappedTimingConfig;
		private readonly Timer _timer;

		/// <summary>
		/// Passed to each callback and holding the profiler, the request label, the timer itself
		/// and a tick count. Ticks mutate it, so it lives as long as the timer.
		/// </summary>
		private class TimerState
		{
			public TimerState(TelrarioMiniProfiler profiler, string requestInfo)
			{
				this.Profiler = profiler;
				this.RequestInfo = requestInfo;
				TimerCounter = 0;
			}

			public TelrarioMiniProfiler Profiler { get; }
			public string RequestInfo { get; }
			public Timer Timer { get; set; }
			public int TimerCounter { get; set; }
		}

		public TelrarioMiniProfilerTimer(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
			IWrappedTimingConfig wrappedTimingConfig,
			TelrarioMiniProfiler profiler,
			string requestInfo)
		{
			_telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
			_wrappedTimingConfig = wrappedTimingConfig;
			var timerState = new TimerState(profiler, requestInfo);
			// The timer is created disabled, so no callback can run before timerState.Timer is
			// assigned.
			_timer = new Timer(this.TimerCallback, timerState, Timeout.Infinite, Timeout.Infinite);
			timerState.Timer = _timer;

			// The first tick comes after one interval and then repeats at that interval.
			_timer.Change(wrappedTimingConfig.InFlightTimerIntervalMs, _wrappedTimingConfig.InFlightTimerIntervalMs);
		}

		private void TimerCallback(object state)
		{
			if (!(state is TimerState timerState))
			{
				return;
			}

			timerState.TimerCounter++;

			_telrarioMiniProfilerSensorProvider.LogPerformanceDiagnostics(timerState.Profiler, true);

			// The count is raised and logged before this check, so a limit of 3 gives four
			// in-flight reports. The fourth tick sees 4 > 3 and stops the timer.
			if (timerState.TimerCounter > _wrappedTimingConfig.MaxInFlightTimerCallbacks)
			{
				Logger.Info($"Performance Timings background timer will be stopped after {timerState.TimerCounter} callbacks, Request {timerState.RequestInfo}");
				// Changing to Infinite pauses the timer without disposing it, so Dispose is still
				// needed.
				timerState.Timer?.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}

		public void Dispose() => _timer?.Dispose();
	}
}
