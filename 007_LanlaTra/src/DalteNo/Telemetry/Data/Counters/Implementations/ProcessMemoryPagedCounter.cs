/*
 * Reports the current process's paged memory in bytes as a metric. The current value and the peak
 * value are both read from one shared handle, which is refreshed just before each read, and each
 * is returned as an already-completed successful task.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    public class ProcessMemoryPagedCounter : BaseMetricCounter
    {
        public override string Name { get; } = "Process.Memory.Paged.Bytes";

        /// <summary>
        /// The process handle is fetched once and shared by every call, and it is refreshed
        /// before each reading.
        /// </summary>
        private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

        private static Process RefreshedProcess()
        {
            var process = CurrentProcess.Value;
            process.Refresh();
            return process;
        }

        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default) =>
            Task.FromResult(MetricResult.Success(RefreshedProcess().PagedMemorySize64));

        /// <summary>
        /// The cancellation token is not used, because both readings complete synchronously.
        /// </summary>
        public override Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default) =>
            Task.FromResult(MetricResult.Success(RefreshedProcess().PeakPagedMemorySize64));
    }
}
