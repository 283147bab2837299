/*
 * Reports the total processor time the current process has used, in milliseconds, from one Process
 * object that all instances share and that is created on first use.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public class ProcessProcessorCounter : BaseMetricCounter
    {
        private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

        public override string Name => "Process.Processor.TotalTime.Milliseconds";

        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
        {
            // The value is cumulative over all threads, so it can exceed wall time; two cores busy
            // for one second give about 2000.
            return Task.FromResult(MetricResult.Success(CurrentProcess.Value.TotalProcessorTime.TotalMilliseconds));
        }
    }
}
