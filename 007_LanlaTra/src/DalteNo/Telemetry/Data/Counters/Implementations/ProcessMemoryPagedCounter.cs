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
        /// The process handle is fetched once and shared by every call, so its readings are
        /// whatever the cached Process object reports.
        /// </summary>
        private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default) =>
            Task.FromResult(MetricResult.Success(CurrentProcess.Value.PagedMemorySize64));

        public override Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default) =>
            Task.FromResult(MetricResult.Success(CurrentProcess.Value.PeakPagedMemorySize64));
    }
}
