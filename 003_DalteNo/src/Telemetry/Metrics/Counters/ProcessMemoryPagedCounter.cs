/*
 * Reports the paged memory of the current process and its peak, in bytes, with no minimum. The
 * Process object is fetched once, lazily, and shared by all instances of the class. Refresh runs
 * before each read because Process otherwise keeps returning the figures cached at its first read.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Metrics.Counters
{
	/// <summary>
	/// Represents the memory consumed by the current process (paged memory).
	/// </summary>
	public class ProcessMemoryPagedCounter : BaseMetricCounter
	{
		private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

		private static Process RefreshedProcess()
		{
			var process = CurrentProcess.Value;
			// Without this call, repeated reads would all return the same snapshot.
			process.Refresh();
			return process;
		}

		#region Overrides of BaseMetricCounter

		public override string Name => "Process.Memory.Paged.Bytes";

		public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default) =>
			Task.FromResult(MetricResult.Success(RefreshedProcess().PagedMemorySize64));

		public override Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default) =>
			Task.FromResult(MetricResult.Success(RefreshedProcess().PeakPagedMemorySize64));

		#endregion Overrides of BaseMetricCounter
	}
}
