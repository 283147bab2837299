using System;
using System.Diagnostics;
using LanlaTra.Actions;

namespace LanlaTra.DiagnosticTimings
{
    /// <summary>
    /// Takes the elapsed time of the "using" block, then
    /// updates the AssessCallbackInfo dictionary in the profiler instance
    /// for display in diagnostics later.
    /// 
    /// AssessCallbackInfo maps a rule id + asses rule class
    /// to timing data including elapsed time and the number of calls.
    /// </summary>
    public class SensorCallbackTimer : IDisposable
    {
        private readonly TelrarioMiniProfiler _profiler;
        private readonly RuleActionPair _pair;
        private readonly Stopwatch _timer;
        
        public SensorCallbackTimer(TelrarioMiniProfiler profiler, RuleActionPair pair)
        {
            _profiler = profiler;
            _pair = pair;
            // The watch starts here, so construct the timer immediately before the code it
            // measures.
            _timer = Stopwatch.StartNew(); //Stopwatch.StartNew() is another way to call New+Start
        }

        public void Dispose()
        {
            // The watch is stopped before Elapsed is read, so the lock and dictionary work that
            // follow aren't counted.
            _timer.Stop();
            var elapsed = _timer.Elapsed;
            var profiler = _profiler;

            var profilerCallbackInfo = profiler?.AssessCallbackInfo;
            
            if (profilerCallbackInfo == null)
            {
                return;
            }

            // The lock is per profiler dictionary, so updates to the same pair from concurrent
            // callbacks don't lose counts.
            lock (profilerCallbackInfo)
            {
                if (profilerCallbackInfo.ContainsKey(_pair))
                {
                    // SensorCallbackTimingData is a class, so the indexer returns a reference and
                    // these increments update the stored entry.
                    profilerCallbackInfo[_pair].Counter++;
                    profilerCallbackInfo[_pair].ElapsedMs += (decimal)elapsed.TotalMilliseconds;
                }
                else
                {
                    var timingData = new SensorCallbackTimingData
                    {
                        Counter = 1,
                        ElapsedMs = (decimal)elapsed.TotalMilliseconds
                    };
                    profilerCallbackInfo.Add(_pair, timingData);
                }
            }
        }
    }
}
