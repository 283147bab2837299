/*
 * Holds a call count and the summed milliseconds for each timed callback key.
 */
namespace LanlaTra.DiagnosticTimings
{
    public class SensorCallbackTimingData
    {
        public long Counter { get; set; }
        public decimal ElapsedMs { get; set; }
    }
}
