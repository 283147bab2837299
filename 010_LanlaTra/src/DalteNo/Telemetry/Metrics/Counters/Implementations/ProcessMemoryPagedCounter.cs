/*
 * Reports the current process's paged memory in bytes as its current value and its peak paged
 * memory as its maximum. Both values come from one Process object that all instances share and
 * that is created on first use.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public class ProcessMemoryPagedCounter : BaseMetricCounter
    {
        /// <summary>
        /// The Process object is created once per class and refreshed before each read.
        /// </summary>
        private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

        public override string Name => "Process.Memory.Paged.Bytes";

        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
        {
            // Process caches its property values after the first read, so each getter refreshes
            // first; without this, later calls would return stale numbers.
            CurrentProcess.Value.Refresh();
            return Task.FromResult(MetricResult.Success(CurrentProcess.Value.PagedMemorySize64));
        }
        
        public override Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default)
        {
            CurrentProcess.Value.Refresh();
            return Task.FromResult(MetricResult.Success(CurrentProcess.Value.PeakPagedMemorySize64));
        }
    }
}
