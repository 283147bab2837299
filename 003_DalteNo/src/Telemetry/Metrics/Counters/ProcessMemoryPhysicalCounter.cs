/*
 * Reports the working set of the current process and its peak working set, in bytes, under
 * Process.Memory.Physical.Bytes; no minimum is offered.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Metrics.Counters
{
	public class ProcessMemoryPhysicalCounter : BaseMetricCounter
	{
		private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

		private static Process RefreshedProcess()
		{
			var process = CurrentProcess.Value;
			// Refresh drops the cached process data, so each reading is current rather than the
			// one taken at first access.
			process.Refresh();
			return process;
		}

		#region Overrides of BaseMetricCounter

		public override string Name => "Process.Memory.Physical.Bytes";

		public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default) =>
			Task.FromResult(MetricResult.Success(RefreshedProcess().WorkingSet64));

		public override Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default) =>
			Task.FromResult(MetricResult.Success(RefreshedProcess().PeakWorkingSet64));

		#endregion Overrides of BaseMetricCounter
	}
}
