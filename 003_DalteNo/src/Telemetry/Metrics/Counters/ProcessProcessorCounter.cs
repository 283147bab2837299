/*
 * Reports the total CPU time used by the current process, in milliseconds.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Metrics.Counters
{
	public class ProcessProcessorCounter : BaseMetricCounter
	{
		private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

		#region Overrides of BaseMetricCounter

		public override string Name => "Process.Processor.TotalTime.Milliseconds";

		/// <summary>
		/// The value is cumulative. Readings of 1500 and 2500 taken ten seconds apart mean 1000 ms
		/// of CPU used in those 10 s.
		/// </summary>
		public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default) =>
			Task.FromResult(MetricResult.Success(CurrentProcess.Value.TotalProcessorTime.TotalMilliseconds));

		#endregion Overrides of BaseMetricCounter
	}
}
