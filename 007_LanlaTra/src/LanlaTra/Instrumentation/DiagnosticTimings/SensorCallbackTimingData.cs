/*
 * Running call count and summed milliseconds for one pair.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class SensorCallbackTimingData
    {
        public long Counter { get; set; }
        public decimal ElapsedMs { get; set; }
    }
}
