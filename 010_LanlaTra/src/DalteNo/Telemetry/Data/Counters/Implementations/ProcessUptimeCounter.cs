/*
 * Reports how long the current process has been running, in seconds, as the local time now minus
 * the process start time. The result is an already-completed task.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public class ProcessUptimeCounter : BaseMetricCounter
	{
		public override string Name => "Process.Uptime.Seconds";

		public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
		{
			var currentProcess = CurrentProcess.Value;
			var uptime = DateTime.Now - currentProcess.StartTime;
			return Task.FromResult(MetricResult.Success(uptime.TotalSeconds));
		}

		/// <summary>
		/// Lazy fetches the Process object once, on first use, and every later call reuses it.
		/// </summary>
		private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);
	}
}
