/*
 * Reports how many seconds have passed since the current process started.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Metrics.Counters
{
	public class ProcessUptimeCounter : BaseMetricCounter
	{
		private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

		#region Overrides of BaseMetricCounter

		public override string Name => "Process.Uptime.Seconds";

		public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
		{
			var proc = CurrentProcess.Value;
			// StartTime is local time, so it is subtracted from local Now. For example, a start at
			// 10:00:00 read at 10:01:30 gives 90 seconds.
			return Task.FromResult(MetricResult.Success((DateTime.Now - proc.StartTime).TotalSeconds));
		}

		#endregion Overrides of BaseMetricCounter
	}
}
