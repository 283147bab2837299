/*
 * Snapshot of sensor overhead built from a profiler. It sums call counts and elapsed milliseconds
 * across the assess and protect timing dictionaries and adds the profiler's own timing overhead.
 * It then expresses that total as a percentage of the profiled duration.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public record SensorOverheadData
    {
        public long TotalAssessCallbacks { get; init; }

        public decimal TotalAssessCallbackTime { get; init; }

        public long TotalProtectCallbacks { get; init; }

        public decimal TotalProtectCallbackTime { get; init; }

        public decimal SensorOverhead { get; init; }

        public decimal SensorOverheadPercent { get; init; }

        public SensorOverheadData(TelrarioMiniProfiler profiler)
        {
            foreach (var assessInfo in profiler.AssessCallbackInfo.Values)
            {
                TotalAssessCallbacks += assessInfo.Counter;
            }

            foreach (var assessInfo in profiler.AssessCallbackInfo.Values)
            {
                TotalAssessCallbackTime += assessInfo.ElapsedMs;
            }

            foreach (var protectInfo in profiler.ProtectCallbackInfo.Values)
            {
                TotalProtectCallbacks += protectInfo.Counter;
            }

            foreach (var protectInfo in profiler.ProtectCallbackInfo.Values)
            {
                TotalProtectCallbackTime += protectInfo.ElapsedMs;
            }

            // Overhead is profiler-step overhead plus all callback time, for example 5 + 12 + 3 =
            // 20 ms.
            SensorOverhead = profiler.GetSensorOverheadFromTimings() + TotalAssessCallbackTime + TotalProtectCallbackTime;
            // A zero or negative duration gives 0 instead of dividing by zero. For example, 20 ms
            // of a 400 ms duration gives 5%.
            SensorOverheadPercent = profiler.DurationMilliseconds > 0.0m ? SensorOverhead / profiler.DurationMilliseconds * 100.0m : 0.0m;
        }
    }
}
