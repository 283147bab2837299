/*
 * Running call count and total milliseconds for one timed callback key.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class SensorCallbackTimingData
    {
        public long Counter { get; set; }

        public decimal ElapsedMs { get; set; }
    }
}
