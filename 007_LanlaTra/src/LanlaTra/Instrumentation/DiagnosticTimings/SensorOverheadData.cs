/*
 * Snapshot of sensor cost built from a profiler: sums call counts and elapsed milliseconds over
 * every assess and protect pair, adds the profiler's own timing overhead, and expresses that total
 * as a percentage of the profiler's duration.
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
            foreach (var data in profiler.AssessCallbackInfo.Values)
            {
                TotalAssessCallbacks += data.Counter;
            }

            foreach (var data in profiler.AssessCallbackInfo.Values)
            {
                TotalAssessCallbackTime += data.ElapsedMs;
            }

            foreach (var data in profiler.ProtectCallbackInfo.Values)
            {
                TotalProtectCallbacks += data.Counter;
            }

            foreach (var data in profiler.ProtectCallbackInfo.Values)
            {
                TotalProtectCallbackTime += data.ElapsedMs;
            }

            // Total milliseconds spent in sensor work, combining step overhead with both callback
            // totals.
            SensorOverhead = profiler.GetSensorOverheadFromTimings() + TotalAssessCallbackTime + TotalProtectCallbackTime;

            // A zero or negative duration gives 0 percent rather than a division by zero.
            if (profiler.DurationMilliseconds > 0)
            {
                // Example: 12 ms of overhead over a 400 ms duration gives 12 / 400 * 100 = 3.
                SensorOverheadPercent = SensorOverhead / profiler.DurationMilliseconds * 100.0M;
            }
            else
            {
                SensorOverheadPercent = 0.0M;
            }
        }
    }
}
