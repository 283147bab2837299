/*
 * Logs a periodic self-report of the agent's garbage-collector memory, process memory and CPU use,
 * built from a set of named metric counters. Each run awaits the counter collection once, and if
 * it yields nothing the job asks its context to suppress later runs. Otherwise three independent
 * groups of counters are checked, and a group is logged only when every counter in it is present,
 * so one missing counter silences just that group.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry.Getters;
using DalteNo.Telemetry.Metrics;
using NLog;

namespace DalteNo.Telemetry.Jobs
{
    /// <summary>
    /// This job reports on global agent metrics.
    /// </summary>
    public class ReportMetricsJob : IBackgroundJob
    {
        private readonly IMetricCounterCollection _counterCollection;
        private static readonly ILogger Logger = NLogManager.CreateLogger("ReportMetricsJob");
        
        // every 3 hours
        public TimeSpan Interval { get; } = TimeSpan.FromHours(3);

        /// <inheritdoc />
        public string Name { get; } = "ReportMetricsJob";

        /// <inheritdoc />
        public ReportMetricsJob(IMetricCounterCollection counterCollection)
        {
            _counterCollection = counterCollection;
        }
        
        /// <inheritdoc />
        public async Task Process(CancellationToken cancellationToken,
            BackgroundJobContext jobContext)
        {
            var counters = await _counterCollection.GetCounters(cancellationToken);

            if (!counters.Any())
            {
                // The lambda lets the logger skip building the message when debug logging is off.
                Logger.Debug(() => "Failed to introspect for runtime information, " + 
                    "the counters do not exist.");
                // With no counters to read, the job asks its context to stop later runs and
                // returns before any report.
                jobContext.SuppressFurtherExecution();
                return;
            }
            
            if (counters.TryGetValue("Service.Gc.Committed.Bytes.Current", out var currentCommitted) &&
                counters.TryGetValue("Service.Gc.Reserved.Bytes.Current", out var currentReserved) &&
                counters.TryGetValue("Service.Gc.Committed.Bytes.Maximum", out var maximumCommitted) &&
                counters.TryGetValue("Service.Gc.Reserved.Bytes.Maximum", out var maximumReserved))
            {
                // Byte counts are divided by 1024 twice to give megabytes and then rounded to two
                // places, so 52,428,800 bytes logs as 50MB.
                Logger.Info(() => "Self-introspection .NET runtime report: " +
                    $"{Math.Round(currentCommitted / 1024 / 1024, 2)}MB of memory " +
                    $"is committed of " +
                    $"{Math.Round(currentReserved / 1024 / 1024, 2)}MB reserved " +
                    $"(peak: committed {Math.Round(maximumCommitted / 1024 / 1024, 2)}MB of " +
                    $"{Math.Round(maximumReserved / 1024 / 1024, 2)}MB reserved).");
            }
            
            // The && chain short-circuits, so this group is logged only when all four paged and
            // physical counters are found.
            if (counters.TryGetValue("Process.Memory.Paged.Bytes.Current", out var currentPaged) &&
                counters.TryGetValue("Process.Memory.Physical.Bytes.Current", out var currentPhysical) &&
                counters.TryGetValue("Process.Memory.Paged.Bytes.Maximum", out var maximumPaged) &&
                counters.TryGetValue("Process.Memory.Physical.Bytes.Maximum", out var maximumPhysical))
            {
                Logger.Info(() => "Self-introspection memory report: " +
                    $"{Math.Round(currentPhysical / 1024 / 1024, 2)}MB of physical memory is currently " +
                    $"used by the hosting process, " +
                    $"{Math.Round(currentPaged / 1024 / 1024, 2)}MB paged/swapped " +
                    $"(peak-physical {Math.Round(maximumPhysical / 1024 / 1024, 2)}MB, " +
                    $"peak-paged/swapped {Math.Round(maximumPaged / 1024 / 1024, 2)}MB).");
            }

            if (counters.TryGetValue("Process.Processor.TotalTime.Milliseconds.Current", out var processorTime) &&
                counters.TryGetValue("Process.Uptime.Seconds.Current", out var uptime))
            {
                // This local feeds only the message, while the formula below reads
                // Environment.ProcessorCount directly.
                var processors = Environment.ProcessorCount;
                // Processor milliseconds become seconds, then are divided by uptime and processor
                // count and multiplied by 100. For example, 7,200,000ms over 3,600s on 4 processors gives 50.
                var averageProcessorUsagePercent = Math.Round((processorTime / 1000) / 
                    uptime / Environment.ProcessorCount * 100, 2);
                
                // Processor time and uptime are rounded to whole numbers here, while the
                // percentage keeps the two decimal places computed above.
                Logger.Info(() => "Self-introspection cpu report: " + 
                    $"Across {processors} processing units, " + 
                    $"{Math.Round(processorTime)}ms of processor time " +
                    $"was used by the hosting process since startup " +
                    $"(average CPU usage: {averageProcessorUsagePercent}%, " + 
                    $"uptime: {Math.Round(uptime)}s).");
            }
        }
    }
}
