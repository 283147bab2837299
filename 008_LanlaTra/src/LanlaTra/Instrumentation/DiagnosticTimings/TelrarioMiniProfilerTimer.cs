namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    using DalteNo.Logs;
    using StackExchange.Profiling;
    using System;
    using System.Threading;

    /// <summary>
    /// An <see cref="IDisposable"/> timer designed to callback while a Diagnostic profiling session is in-flight underway.
    /// <para>
    /// To ensure the project doesn't get itself into a state where it is interjecting a callback forever, this timer limits
    /// the number if callbacks, or invocations, of the timer to the value in the settings yaml.
    /// </para>
    /// </summary>
    public class TelrarioMiniProfilerTimer : IDisposable
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(TelrarioMiniProfilerTimer));
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly IWrappedTimingConfig _wrappedTimingConfig;

        private readonly Timer _timer;

        public TelrarioMiniProfilerTimer(
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider, 
            IWrappedTimingConfig wrappedTimingConfig,
            TelrarioMiniProfiler profiler,
            string requestInfo)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _wrappedTimingConfig = wrappedTimingConfig;

            var timerState = new TimerState(profiler, requestInfo);
            // Both due time and period start as Timeout.Infinite, so no callback can run before
            // the state's Timer reference is set; the callback needs that reference to stop
            // itself.
            _timer = new Timer(TimerCallback, timerState, Timeout.Infinite, Timeout.Infinite);
            timerState.Timer = _timer;

            // Arms the timer only once the state is complete. The first callback comes after one
            // interval, and the rest follow at that same interval.
            _timer.Change(wrappedTimingConfig.InFlightTimerIntervalMs, _wrappedTimingConfig.InFlightTimerIntervalMs);
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        private void TimerCallback(object state)
        {
            var timerState = state as TimerState;
            if (timerState == null)
            {
                return;
            }

            // The counter is raised before the check. With a maximum of 3, callbacks 1–3 log and
            // the 4th stops the timer. Callbacks already queued can still arrive and land here.
            timerState.TimerCounter++;
            if (timerState.TimerCounter <= _wrappedTimingConfig.MaxInFlightTimerCallbacks)
            {
                _telrarioMiniProfilerSensorProvider.LogPerformanceDiagnostics(timerState.Profiler, true);
            }
            else
            {
                Logger.Info($"Performance Timings background timer will be stopped after {timerState.TimerCounter} callbacks, Request {timerState.RequestInfo}");

                // This only stops further firing. The timer itself is released in Dispose.
                timerState.Timer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private class TimerState
        {
            public TimerState(TelrarioMiniProfiler profiler, string requestInfo)
            {
                Profiler = profiler;
                RequestInfo = requestInfo;
                TimerCounter = 0;
            }

            public TelrarioMiniProfiler Profiler { get; }
            public string RequestInfo { get; }
            public Timer Timer { get; set; }
            public int TimerCounter { get; set; }
        }
    }
}
