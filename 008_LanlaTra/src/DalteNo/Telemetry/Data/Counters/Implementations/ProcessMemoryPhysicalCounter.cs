namespace DalteNo.Telemetry.Data.Counters.Implementations
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Exposes physical memory usage by the current process.
    /// </summary>
    public class ProcessMemoryPhysicalCounter : BaseMetricCounter
    {
        private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

        /// <inheritdoc />
        public override string Name => "Process.Memory.Physical.Bytes";

        /// <inheritdoc />
        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
        {
            CurrentProcess.Value.Refresh();
            return Task.FromResult(MetricResult.Success(CurrentProcess.Value.WorkingSet64));
        }

        /// <inheritdoc />
        public override Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default)
        {
            CurrentProcess.Value.Refresh();
            return Task.FromResult(MetricResult.Success(CurrentProcess.Value.PeakWorkingSet64));
        }
    }
}
