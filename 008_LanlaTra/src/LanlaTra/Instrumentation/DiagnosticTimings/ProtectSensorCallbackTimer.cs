/*
 * Times one callback from construction to Dispose and adds the result to the current profiler's
 * table, keyed by rule id and handler type, as a call count plus total milliseconds. The table can
 * be reached from several threads, so updates lock on the table itself.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    using StackExchange.Profiling;
    using System;
    using System.Diagnostics;

    /// <summary>
    /// An <see cref="IDisposable"/> timer to wrap Sensor, Event, and callback processing of the incoming data.
    /// <para>
    /// This timer differs from the other timers in its collection of profiling data.
    /// </para>
    /// </summary>
    public class ProtectSensorCallbackTimer : IDisposable
    {
        private readonly TelrarioMiniProfiler _profiler;
        private readonly ProtectCallbackData _protectCallbackData;
        private readonly Stopwatch _timer;

        public ProtectSensorCallbackTimer(TelrarioMiniProfiler profiler, string ruleId, Type handlerType)
        {
            _profiler = profiler;
            _protectCallbackData = new ProtectCallbackData(ruleId, handlerType);
            _timer = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            // Elapsed is read before taking the lock, so time spent waiting on other threads is
            // not counted.
            var elapsed = _timer.Elapsed;

            var dict = _profiler?.ProtectCallbackInfo;
            // Without a profiler or its table, the sample is dropped.
            if (dict == null)
            {
                return;
            }

            var lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(dict, ref lockTaken);
                if (!dict.ContainsKey(_protectCallbackData))
                {
                    // First sample for this rule and handler: a 2.5 ms callback is stored as
                    // Counter 1 and ElapsedMs 2.5.
                    var timingData = new SensorCallbackTimingData
                    {
                        Counter = 1,
                        ElapsedMs = (decimal)elapsed.TotalMilliseconds
                    };

                    dict.Add(_protectCallbackData, timingData);
                }
                else
                {
                    var existingTimingData = dict[_protectCallbackData];
                    existingTimingData.Counter++;
                    existingTimingData.ElapsedMs += (decimal)elapsed.TotalMilliseconds;
                }
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(dict);
            }
        }
    }
}
