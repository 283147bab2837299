namespace DalteNo.Telemetry.Data.Counters.Implementations
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Exposes the total processor time used by the current process.
    /// </summary>
    public class ProcessProcessorCounter : BaseMetricCounter
    {
        private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

        /// <inheritdoc />
        public override string Name => "Process.Processor.TotalTime.Milliseconds";

        /// <inheritdoc />
        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(
                MetricResult.Success(CurrentProcess.Value.TotalProcessorTime.TotalMilliseconds));
        }
    }
}
