/*
 * Every three hours, builds a status report from the current metric counters plus tags from each
 * registered tag generator, and queues it as one metric. Tags start with a fixed report version,
 * and generators are awaited one after another. Null or blank values are dropped before the
 * counters and tags are handed to the metrics collector under a "status-report" path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry.Data.Counters;
using DalteNo.Telemetry.Services.Metrics;
using DalteNo.Telemetry.StatusReports.TagGenerators;
using NLog;
using DalteNo.Telemetry.Metrics;

namespace DalteNo.Telemetry.StatusReports
{
    public class StatusReportJob : IBackgroundJob
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(StatusReportJob));

        private readonly IMetricCounterCollection _counterCollection;
        private readonly IMetricsCollector _metricsCollector;
        private readonly ICollection<IStatusReportTagGenerator> _reportTagGenerators;
        private readonly ITelemetryHelper _telemetryHelper;

        public StatusReportJob(IMetricCounterCollection counterCollection,
            IMetricsCollector metricsCollector,
            ICollection<IStatusReportTagGenerator> reportTagGenerators,
            ITelemetryHelper telemetryHelper)
        {
            _counterCollection = counterCollection;
            _metricsCollector = metricsCollector;
            _reportTagGenerators = reportTagGenerators;
            _telemetryHelper = telemetryHelper;
        }

        public TimeSpan Interval { get; } = TimeSpan.FromHours(3);

        public string Name => nameof(StatusReportJob);

        public async Task Process(CancellationToken cancellationToken,
            BackgroundJobContext jobContext)
        {
            var counters = await _counterCollection.GetCounters(cancellationToken);
            var tags = new Dictionary<string, string>
            {
                {
                    "reportVersion", "v1"
                }
            };

            // Generators run in the collection's order, and each one's tags are merged before the
            // next is awaited.
            foreach (var tagGenerator in _reportTagGenerators)
            {
                var generatedTags = await tagGenerator.CreateTags(cancellationToken);

                foreach (var tag in generatedTags)
                {
                    // Null and whitespace-only values are skipped, so a generator can omit a tag
                    // by leaving its value empty.
                    if (tag.Value == null)
                        continue;

                    if (string.IsNullOrWhiteSpace(tag.Value))
                        continue;

                    // ReSharper disable once UnusedVariable
                    var key = tag.Key.Length;
                    // Dictionary.Add throws on a key already present, so a generated
                    // "reportVersion" or a key produced by two generators stops this run before
                    // anything is queued.
                    tags.Add(tag.Key,
                        tag.Value);
                }
            }

            // Counters are copied into a new dictionary with the same keys and values before
            // queueing.
            await _metricsCollector.QueueMetric(_telemetryHelper.CreatePath("status-report"),
                counters.ToDictionary(x => x.Key,
                    x => x.Value),
                tags,
                cancellationToken);

            Logger.Trace("Queued {0} introspection counters.",
                counters.Count);
        }
    }
}
