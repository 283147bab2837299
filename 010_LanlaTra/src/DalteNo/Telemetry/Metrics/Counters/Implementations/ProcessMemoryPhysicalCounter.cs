/*
 * Reports the current process's working set (physical memory) in bytes as its current value and
 * its peak working set as its maximum. It refreshes a shared, lazily created Process object before
 * each read so the values are current.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public class ProcessMemoryPhysicalCounter : BaseMetricCounter
    {
        private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

        public override string Name => "Process.Memory.Physical.Bytes";

        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
        {
            CurrentProcess.Value.Refresh();
            return Task.FromResult(MetricResult.Success(CurrentProcess.Value.WorkingSet64));
        }
        
        public override Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default)
        {
            CurrentProcess.Value.Refresh();
            return Task.FromResult(MetricResult.Success(CurrentProcess.Value.PeakWorkingSet64));
        }
    }
}
