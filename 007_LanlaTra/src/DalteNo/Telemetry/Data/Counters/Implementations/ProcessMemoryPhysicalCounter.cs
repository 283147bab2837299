/*
 * Reports the process's physical memory as a metric, using the working set as the current value
 * and the peak working set as the maximum. Each is read from a shared handle that is refreshed
 * just before the read.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    public class ProcessMemoryPhysicalCounter : BaseMetricCounter
    {
        public override string Name { get; } = "Process.Memory.Physical.Bytes";

        /// <summary>
        /// This class keeps its own lazily created handle, separate from the other counters, and
        /// creates it on the first reading.
        /// </summary>
        private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

        private static Process RefreshedProcess()
        {
            var process = CurrentProcess.Value;
            process.Refresh();
            return process;
        }

        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default) =>
            Task.FromResult(MetricResult.Success(RefreshedProcess().WorkingSet64));

        public override Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default) =>
            Task.FromResult(MetricResult.Success(RefreshedProcess().PeakWorkingSet64));
    }
}
