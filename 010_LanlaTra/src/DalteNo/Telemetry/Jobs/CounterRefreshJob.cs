/*
 * Runs as a background job that refreshes the shared metric counter collection on each run, unless
 * metric counters are suppressed. OnConfigChanged watches the three sensor enable keys and the
 * suppress key, and recomputes a single flag through UpdateEnabledState. Process reads that flag
 * on every run. When the flag is set, or when a refresh throws, Process asks the job context to
 * suppress further execution. Dispose detaches OnConfigChanged from the configuration's
 * ConfigChanged event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry.Metrics;
using NLog;

namespace DalteNo.Telemetry.Jobs
{
    public class CounterRefreshJob : IBackgroundJob, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("CounterRefreshJob");

        private readonly IMetricCounterCollection _counterCollection;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Starts false from its initializer; written only by UpdateEnabledState and read by
        /// Process at the start of each run.
        /// </summary>
        private bool _suppressMetricCounters = false;

        public TimeSpan Interval { get; }
        public string Name { get; }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to any other keys are ignored, so unrelated configuration updates never
            // recompute the flag.
            if (e.ChangedContainsAny("assess.enable", "protect.enable", "inventory.enable",
                "agent.dotnet.suppress_metric_counters"))
            {
                UpdateEnabledState();
            }
        }

        private void UpdateEnabledState()
        {
            var allSensorsDisabled = !_configuration.GetBoolValue("assess.enable") &&
                                     !_configuration.GetBoolValue("protect.enable") &&
                                     !_configuration.GetBoolValue("inventory.enable");

            // Suppression applies when all three sensors are off or the explicit switch is on;
            // e.g. assess on, protect and inventory off, switch false gives false, so counters
            // keep refreshing.
            _suppressMetricCounters = allSensorsDisabled ||
                                      _configuration.GetBoolValue("agent.dotnet.suppress_metric_counters");
        }
        
        public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (_suppressMetricCounters) 
            {
                Logger.Info(() => "Metric counters have been disabled and will not be gathered.");
                jobContext.SuppressFurtherExecution();
                return;
            }

            try
            {
                await _counterCollection.Refresh(cancellationToken);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to refresh internal metric counters, no further metric processing will occur.");
                // One failed refresh is enough to ask the context to stop further runs; the job
                // does not wait for the next interval to retry.
                jobContext.SuppressFurtherExecution();
            }
        }

        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
