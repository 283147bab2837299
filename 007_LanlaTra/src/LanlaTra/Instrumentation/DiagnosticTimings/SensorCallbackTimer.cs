/*
 * Times one callback for a rule/action pair, from construction until Dispose, and adds the result
 * to the profiler's per-pair assess totals. Wrapping the callback in a using block sets the start
 * and stop points.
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
            // The clock starts here, so the timer should be created just before the timed callback
            // runs.
            _timer = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            _timer.Stop();
            var ts = _timer.Elapsed;
            // With no profiler, or no assess dictionary, the measured time is dropped.
            var assessCallbackInfo = _profiler?.AssessCallbackInfo;
            if (assessCallbackInfo == null)
            {
                return;
            }

            // Locking the shared dictionary keeps concurrent disposals from losing increments or
            // adding the same key twice.
            lock (assessCallbackInfo)
            {
                if (assessCallbackInfo.ContainsKey(_pair))
                {
                    // Example: a pair at Counter 2 and ElapsedMs 5.5 that receives a 1.25 ms
                    // sample becomes Counter 3 and ElapsedMs 6.75.
                    assessCallbackInfo[_pair].Counter++;
                    assessCallbackInfo[_pair].ElapsedMs += (decimal)ts.TotalMilliseconds;
                }
                else
                {
                    var newPairData = new SensorCallbackTimingData
                    {
                        Counter = 1,
                        ElapsedMs = (decimal)ts.TotalMilliseconds
                    };
                    assessCallbackInfo.Add(_pair, newPairData);
                }
            }
        }
    }
}
