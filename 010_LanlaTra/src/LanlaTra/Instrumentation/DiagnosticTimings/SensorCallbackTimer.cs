/*
 * Times one sensor callback from construction to Dispose and adds the result to the profiler's
 * assess-callback totals for one rule/action pair. The stopwatch starts in the constructor, so the
 * object belongs in a using block wrapped around the callback.
 */
using System;
using System.Diagnostics;
using LanlaTra.Instrumentation.Actions;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class SensorCallbackTimer : IDisposable
    {
        private readonly TelrarioMiniProfiler _profiler;

        private readonly RuleActionPair _pair;

        private readonly Stopwatch _timer;

        public SensorCallbackTimer(TelrarioMiniProfiler profiler, RuleActionPair pair)
        {
            _profiler = profiler;
            _pair = pair;
            _timer = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            _timer.Stop();
            var elapsed = _timer.Elapsed;
            // With no profiler or no assess dictionary, the measured sample is dropped.
            var assessCallbackInfo = _profiler?.AssessCallbackInfo;
            if (assessCallbackInfo == null)
            {
                return;
            }

            // The lookup and the update both run under the dictionary's lock, so another holder of
            // that lock cannot add the same key between the check and the Add.
            lock (assessCallbackInfo)
            {
                if (assessCallbackInfo.ContainsKey(_pair))
                {
                    assessCallbackInfo[_pair].ElapsedMs += (decimal)elapsed.TotalMilliseconds;
                    assessCallbackInfo[_pair].Counter++;
                }
                else
                {
                    // Example: a first 2.5 ms call stores Counter 1 and ElapsedMs 2.5. A second
                    // 1.5 ms call makes them 2 and 4.0.
                    var info = new SensorCallbackTimingData
                    {
                        Counter = 1,
                        ElapsedMs = (decimal)elapsed.TotalMilliseconds
                    };
                    assessCallbackInfo.Add(_pair, info);
                }
            }
        }
    }
}
