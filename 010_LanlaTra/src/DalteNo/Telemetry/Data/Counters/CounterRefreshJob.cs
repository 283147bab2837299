using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using NLog;
using DalteNo.Telemetry.Metrics;

namespace DalteNo.Telemetry.Data.Counters
{
    /// <summary>
    /// A background job for refreshing the <see cref="IMetricCounterCollection"/>
    /// </summary>
    public class CounterRefreshJob : IBackgroundJob, IDisposable
    {
        private readonly IMetricCounterCollection _counterCollection;
        private readonly IConfiguration _configuration;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(CounterRefreshJob));

        private bool _suppressMetricCounters;

        /// <inheritdoc />
        public TimeSpan Interval { get; }
        /// <inheritdoc />
        public string Name { get; }

        /// <summary>
        /// The counters are refreshed once a minute, and not at all while the configuration
        /// suppresses them; the configuration is followed on change.
        /// </summary>
        public CounterRefreshJob(IMetricCounterCollection counterCollection, IConfiguration configuration)
        {
            _counterCollection = counterCollection;
            _configuration = configuration;
            Interval = TimeSpan.FromMinutes(1);
            Name = nameof(CounterRefreshJob);
            UpdateEnabledState();
            _configuration.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only changes to these keys recompute the suppression flag; other configuration
            // changes are ignored.
            if (e.ChangedContainsAny("assess.enable", "protect.enable", "inventory.enable", "agent.dotnet.suppress_metric_counters"))
            {
                UpdateEnabledState();
            }
        }

        private void UpdateEnabledState()
        {
            var anyEnableFeatures = _configuration.GetBoolValue("assess.enable") || _configuration.GetBoolValue("protect.enable") || _configuration.GetBoolValue("inventory.enable");

            // Counters are suppressed when none of assess, protect or inventory is enabled, or
            // when suppression is set explicitly.
            _suppressMetricCounters = !anyEnableFeatures || _configuration.GetBoolValue("agent.dotnet.suppress_metric_counters");
        }

        /// <summary>
        /// Processes the background job
        /// </summary>
        /// <param name="cancellationToken">An cancellation token to stop processing later, if provided</param>
        /// <param name="jobContext">A job context. May be null</param>
        public async Task Process(CancellationToken cancellationToken, BackgroundJobContext? jobContext)
        {
            if (_suppressMetricCounters)
            {
                Logger.Info(() => "Metric counters have been disabled and will not be gathered.");
                // Once suppressed, further runs are stopped through the context. Without a context
                // the job returns early on every run instead.
                jobContext?.SuppressFurtherExecution();
                return;
            }

            try
            {
                await _counterCollection.Refresh(cancellationToken);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to refresh internal metric counters, no further metric processing will occur.");

                // A single refresh failure stops all later runs for this job rather than retrying.
                jobContext?.SuppressFurtherExecution();
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Unsubscribing here releases the handler held by the configuration's event, so this
            // job is not kept alive by it after disposal.
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
