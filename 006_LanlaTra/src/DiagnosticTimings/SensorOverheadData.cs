/*
 * Summarises a request's sensor cost. It sums call counts and times from both callback
 * dictionaries, adds the overhead read from the timing tree, and expresses the total as a share of
 * the request duration.
 */
using System.Runtime.CompilerServices;

namespace LanlaTra.DiagnosticTimings
{
	public record SensorOverheadData
	{
		public long TotalAssessCallbacks { get; init; }
		public decimal TotalAssessCallbackTime { get; init; }
		public long TotalProtectCallbacks { get; init; }
		public decimal TotalProtectCallbackTime { get; init; }
		public decimal SensorOverhead { get; init; }
		public decimal SensorOverheadPercent { get; init; }

		public SensorOverheadData(TelrarioMiniProfilerImpl profiler)
		{
			// Each dictionary is read twice, once for counts and once for times.
			foreach (var kvp in profiler.AssessCallbackInfo.Values)
			{
				TotalAssessCallbacks += kvp.Counter;
			}

			foreach (var kvp in profiler.AssessCallbackInfo.Values)
			{
				TotalAssessCallbackTime += kvp.ElapsedMs;
			}

			foreach (var kvp in profiler.ProtectCallbackInfo.Values)
			{
				TotalProtectCallbacks += kvp.Counter;
			}

			foreach (var kvp in profiler.ProtectCallbackInfo.Values)
			{
				TotalProtectCallbackTime += kvp.ElapsedMs;
			}

			SensorOverhead = profiler.GetSensorOverheadFromTimings() +
				TotalAssessCallbackTime + TotalProtectCallbackTime;
			// For example, 5 ms of overhead in a 200 ms request gives 2.5.
			SensorOverheadPercent = SensorOverhead / profiler.DurationMilliseconds * 100.0M;
		}
	}
}
