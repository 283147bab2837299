/*
 * Totals the count and elapsed time of every assess and protect callback the profiler recorded. It
 * then adds the profiler's own sensor overhead from timings to give the total sensor overhead in
 * milliseconds. That total is also given as a percent of the profiler's duration.
 */
using LanlaTra.Actions;

namespace LanlaTra.DiagnosticTimings
{
    /// <summary>
    /// Summary of the time taken by sensors. 
    /// </summary>
    public record SensorOverheadData
    {
        public long TotalAssessCallbacks { get; init; }
        public decimal TotalAssessCallbackTime { get; init; }
        public long TotalProtectCallbacks { get; init; }
        public decimal TotalProtectCallbackTime { get; init; }
        public decimal SensorOverhead { get; init; }
        public decimal SensorOverheadPercent { get; init; }

        /// <summary>
        /// Create a SensorOverheadData out of TelrarioMiniProfiler data.
        /// </summary>
        public SensorOverheadData(TelrarioMiniProfiler profiler)
        {
            // Assess information
            foreach (var assessInfo in profiler.AssessCallbackInfo.Values)
            {
                TotalAssessCallbacks += assessInfo.Counter;
            }

            foreach (var assessInfo in profiler.AssessCallbackInfo.Values)
            {
                TotalAssessCallbackTime += assessInfo.ElapsedMs;
            }

            // Protect Information
            foreach (var protectInfo in profiler.ProtectCallbackInfo.Values)
            {
                TotalProtectCallbacks += protectInfo.Counter;
            }

            foreach (var protectInfo in profiler.ProtectCallbackInfo.Values)
            {
                TotalProtectCallbackTime += protectInfo.ElapsedMs;
            }

            // Example: assess times of 2.5 and 1.5, a protect time of 1 and 0.5 from timings give
            // 5.5.
            SensorOverhead = profiler.GetSensorOverheadFromTimings() + TotalAssessCallbackTime + TotalProtectCallbackTime;
            // With that 5.5 and a 110 ms duration the result is 5 percent; a duration of zero
            // makes this decimal division throw.
            SensorOverheadPercent = SensorOverhead / (decimal)profiler.DurationMilliseconds * 100.0M;
        }
    }
}
