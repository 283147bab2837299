/*
 * Holds the running call count and summed milliseconds for one callback key.
 */
namespace LanlaTra.DiagnosticTimings
{
	public class SensorCallbackTimingData
	{
		public long Counter { get; set; }
		public decimal ElapsedMs { get; set; }
	}
}
