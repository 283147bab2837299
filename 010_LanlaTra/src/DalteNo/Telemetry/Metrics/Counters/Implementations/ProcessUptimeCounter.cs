/*
 * Reports how long the current process has been running, in seconds, as the local time now minus
 * the process start time.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public class ProcessUptimeCounter : BaseMetricCounter
    {
        private static readonly Lazy<Process> CurrentProcess = new Lazy<Process>(Process.GetCurrentProcess);

        public override string Name => "Process.Uptime.Seconds";

        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
        {
            var process = CurrentProcess.Value;
            // StartTime is local time, so it is compared with DateTime.Now; a process started 90.5
            // s ago reports 90.5, with fractions kept.
            var uptime = DateTime.Now - process.StartTime;
            return Task.FromResult(MetricResult.Success(uptime.TotalSeconds));
        }
    }
}
