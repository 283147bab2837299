using System;
using System.Diagnostics;

namespace LanlaTra.DiagnosticTimings
{
    /// <summary>
    /// Takes the elapsed time of the "using" block, then
    /// updates the ProtectCallbackInfo dictionary in the profiler instance
    /// for display in diagnostics later.
    /// 
    /// ProtectCallbackInfo maps a rule id + sensor handler class
    /// to timing data including elapsed time and the number of calls.
    /// </summary>
    public class ProtectSensorCallbackTimer : IDisposable
    {
        private readonly TelrarioMiniProfiler _profiler;
        private readonly ProtectCallbackData _protectCallbackData;
        private readonly Stopwatch _timer;
        
        public ProtectSensorCallbackTimer(
            TelrarioMiniProfiler profiler,
            string ruleId,
            Type handlerType)
        {
            _profiler = profiler;
            _protectCallbackData = new ProtectCallbackData(ruleId, handlerType);
            // The clock starts at construction, so create this right at the top of the using block
            // being measured.
            _timer = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            // Elapsed is read without stopping the watch; the reading is taken first so the
            // locking below isn't counted.
            var elapsed = _timer.Elapsed;
            var profiler = _profiler;

            if (profiler == null)
            {
                return;
            }

            var profilerCallbackInfo = profiler.ProtectCallbackInfo;
            
            if (profilerCallbackInfo == null)
            {
                return;
            }

            // The dictionary is locked because callbacks from concurrent threads may update the
            // same profiler.
            lock (profilerCallbackInfo)
            {
                if (profilerCallbackInfo.ContainsKey(_protectCallbackData))
                {
                    var timingData = profilerCallbackInfo[_protectCallbackData];
                    timingData.Counter++;
                    // Accumulating in decimal means repeated adds of fractional milliseconds don't
                    // drift the way double sums can.
                    timingData.ElapsedMs += (decimal)elapsed.TotalMilliseconds;
                }
                else
                {
                    // The first call for a key starts its counter at 1 with that call's elapsed
                    // time.
                    var timingData = new SensorCallbackTimingData
                    {
                        Counter = 1,
                        ElapsedMs = (decimal) elapsed.TotalMilliseconds
                    };
                    profilerCallbackInfo.Add(_protectCallbackData, timingData);
                }
            }
        }
    }
}
