/*
 * Reports the total processor time the process has used, in milliseconds, from a lazily fetched
 * handle.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    public class ProcessProcessorCounter : BaseMetricCounter
    {
        public override string Name { get; } = "Process.Processor.TotalTime.Milliseconds";

        private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

        /// <summary>
        /// The handle is read without Refresh. Only the current value is overridden, so the maximum
        /// is inherited from the base class.
        /// </summary>
        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default) =>
            Task.FromResult(MetricResult.Success(CurrentProcess.Value.TotalProcessorTime.TotalMilliseconds));
    }
}
