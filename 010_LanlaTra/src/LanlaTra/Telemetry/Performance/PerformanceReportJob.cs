/*
 * A background job that, on each run, pulls gathered performance data from a tracker, turns it
 * into tagged telemetry measurements and queues them on a metrics collector, with an interval of
 * three hours. It runs only while two configuration flags are both true. It reads them at
 * construction and again whenever a config change touches either key. A run starts with a flag
 * check: if disabled, it asks its job context to stop further runs; otherwise it handles request
 * timings, input-analysis timings, sink timings and input sizes in turn. Disposing the job removes
 * its config-change handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Models;
using DalteNo.Telemetry.Services.Metrics;
using NLog;

namespace LanlaTra.Telemetry.Performance
{
    /// <inheritdoc />
    /// <summary>
    /// Task that reports on perfomance impacts of Protect.
    /// </summary>
    public class PerformanceReportJob : IBackgroundJob, IDisposable
    {
        private readonly IConfiguration _configuration;
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IPerformanceTagContainer _performanceTagContainer;
        private readonly IMetricsCollector _metricsCollector;
        private readonly ITelemetryHelper _telemetryHelper;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PerformanceReportJob));

        /// <summary>
        /// True when either "protect.enable" or the performance-metrics feature flag is false. It
        /// is written by UpdateEnabledState and read at the start of Process.
        /// </summary>
        private bool _suppressMetricCounters;

        /// <summary>
        /// See <see cref="IBackgroundJob.Name"/>
        /// </summary>
        public string Name => nameof(PerformanceReportJob);

        /// <summary>
        /// See <see cref="IBackgroundJob.Interval"/>
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromHours(3);

        /// <summary>
        /// This is started and managed by <see cref="DalteNo.Services.IBackgroundJobManager"/>.
        /// Do not start this yourself!
        /// </summary>
        public PerformanceReportJob(IConfiguration configuration,
            IPerformanceTracker performanceTracker,
            IPerformanceTagContainer performanceTagContainer,
            IMetricsCollector metricsCollector,
            ITelemetryHelper telemetryHelper)
        {
            _configuration = configuration;
            _performanceTracker = performanceTracker;
            _performanceTagContainer = performanceTagContainer;
            _metricsCollector = metricsCollector;
            _telemetryHelper = telemetryHelper;

            // Computing the state before subscribing means the first Process call already sees the
            // current flags, even if no config change ever fires.
            UpdateEnabledState();

            _configuration.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(
            object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to unrelated keys are ignored; only these two keys feed the suppression
            // state.
            if (e.ChangedContainsAny("protect.enable", "agent.dotnet.feature_flags.enable_performance_metrics"))
            {
                UpdateEnabledState();
            }
        }

        private void UpdateEnabledState()
        {
            // Either flag being false suppresses the job. For example, protect.enable = true with
            // the feature flag = false gives !true || !false = true, so the job is suppressed.
            _suppressMetricCounters = !_configuration.GetBoolValue("protect.enable")
                                      || !_configuration.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
        }

        /// <inheritdoc />
        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // Nothing is collected when suppressed. The context is told not to run this job again,
            // and a completed task is returned at once.
            if (_suppressMetricCounters)
            {
                Logger.Info(() => "Performance Metrics have been disabled and will not be gathered.");
                jobContext.SuppressFurtherExecution();
                return Task.CompletedTask;
            }

            // The four steps run synchronously in this order, and each collects its own data set
            // and queues its own measurements. The method then returns an already completed task.
            ProcessRequestTimings(cancellationToken);
            ProcessInputAnalysisTimings(cancellationToken);
            ProcessSinkAnalysisTimings(cancellationToken);
            ProcessInputSizes(cancellationToken);

            return Task.CompletedTask;
        }

        private void ProcessRequestTimings(CancellationToken cancellationToken)
        {
            var data = _performanceTracker.CollectPerformanceMetrics();
            foreach (var metric in data)
            {
                // Entries whose values are all zero are skipped, and so are entries with no values
                // at all, because All returns true on an empty sequence.
                if (metric.Metrics.All(m => m.Value == 0.0m))
                {
                    continue;
                }

                // A new dictionary is built for each metric so that adding "aspect" never changes
                // the shared default tags. The extra slot is for that tag, and Add throws if the
                // defaults already contain an "aspect" key.
                var defaultTags = _performanceTagContainer.GetDefaultTags();
                var tags = new Dictionary<string, string>(defaultTags.Count + 1);
                foreach (var tag in defaultTags)
                {
                    tags.Add(tag.Key, tag.Value);
                }

                tags.Add("aspect", metric.Aspect.ToString());

                var meta = new TelemetryMeasurement(_telemetryHelper.CreatePath("perf-protect"))
                {
                    Tags = tags,
                    Values = metric.Metrics
                };

                Logger.Trace($"Submitting {metric.Metrics.Count} 'Request Timing' Performance Metrics for Aspect: {metric.Aspect}, with {tags.Count} Tags");

                _metricsCollector.QueueMetric(meta, cancellationToken);
            }
        }

        /// <summary>
        /// Works like ProcessRequestTimings but for rule metrics, tagging each one by rule id and
        /// input size under the "perf-protect-rules" path.
        /// </summary>
        private void ProcessInputAnalysisTimings(CancellationToken cancellationToken)
        {
            var data = _performanceTracker.CollectRuleMetrics();
            foreach (var metric in data)
            {
                if (metric.Metrics.All(m => m.Value == 0.0m))
                {
                    continue;
                }

                var defaultTags = _performanceTagContainer.GetDefaultTags();
                var tags = new Dictionary<string, string>(defaultTags.Count + 2);
                foreach (var tag in defaultTags)
                {
                    tags.Add(tag.Key, tag.Value);
                }

                tags.Add("rule", metric.RuleId);
                // The size is stored as a string tag, so every rule/size pair becomes its own
                // measurement.
                tags.Add("inputSize", metric.Size.ToString());

                var meta = new TelemetryMeasurement(_telemetryHelper.CreatePath("perf-protect-rules"))
                {
                    Tags = tags,
                    Values = metric.Metrics
                };

                Logger.Trace($"Submitting {metric.Metrics.Count} 'Input Analysis' Performance Metrics for Rule: {metric.RuleId}, Input Size: {metric.Size}, with {tags.Count} Tags");

                _metricsCollector.QueueMetric(meta, cancellationToken);
            }
        }

        private void ProcessInputSizes(CancellationToken cancellationToken)
        {
            var data = _performanceTracker.CollectInputSizes();
            // All input sizes go into one measurement. If the data is empty or every value is
            // zero, nothing is queued.
            if (data.All(m => m.Value == 0.0m))
            {
                return;
            }

            var path = _telemetryHelper.CreatePath("perf-protect-rules");
            // The default tags are passed as they are, without a copy, because this method adds no
            // tags of its own.
            var tags = _performanceTagContainer.GetDefaultTags();

            var meta = new TelemetryMeasurement(path)
            {
                Tags = tags,
                Values = data
            };

            Logger.Trace($"Submitting {data.Count} 'Input Size' Performance Metrics, with {tags.Count} Tags");

            _metricsCollector.QueueMetric(meta, cancellationToken);
        }

        /// <summary>
        /// Works like the rule timings but for sink metrics. It tags each entry only with its rule
        /// id and uses the "perf-protect-sinks" path.
        /// </summary>
        private void ProcessSinkAnalysisTimings(CancellationToken cancellationToken)
        {
            var data = _performanceTracker.CollectSinkMetrics();
            foreach (var metric in data)
            {
                if (metric.Metrics.All(m => m.Value == 0.0m))
                {
                    continue;
                }

                var defaultTags = _performanceTagContainer.GetDefaultTags();
                var tags = new Dictionary<string, string>(defaultTags.Count + 2);
                foreach (var tag in defaultTags)
                {
                    tags.Add(tag.Key, tag.Value);
                }

                tags.Add("rule", metric.RuleId);

                var meta = new TelemetryMeasurement(_telemetryHelper.CreatePath("perf-protect-sinks"))
                {
                    Tags = tags,
                    Values = metric.Metrics
                };

                Logger.Trace($"Submitting {metric.Metrics.Count} 'Sink' Performance Metrics for Rule: {metric.RuleId}, with {tags.Count} Tags");

                _metricsCollector.QueueMetric(meta, cancellationToken);
            }
        }

        /// <summary>
        /// Removing the handler stops config changes from calling into a disposed job and drops the
        /// configuration's reference to it.
        /// </summary>
        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
