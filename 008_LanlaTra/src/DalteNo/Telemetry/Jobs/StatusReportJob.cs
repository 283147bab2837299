namespace DalteNo.Telemetry.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using DalteNo.Configurations;
    using DalteNo.Configurations.Internals;
    using DalteNo.Configurations.Internals.Models;
    using DalteNo.Logs;
    using DalteNo.Processing;
    using DalteNo.Telemetry.Metrics;

    /// <summary>
    /// Represents a system status report queued as a telemetry metric.
    /// </summary>
    public class StatusReportJob : IBackgroundJob
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("StatusReportJob");
        private static readonly string[] Exclusions =
        {
            "api.url",
            "api.api_key",
            "api.service_key",
            "api.user_name"
        };

        private readonly IMetricCounterCollection _counterCollection;
        private readonly ITelemetryCollector _telemetryCollector;
        private readonly IStatusReportDynamicTags _dynamicTags;
        private readonly IConfiguration _configuration;
        private readonly ITranslationBuilder _translationBuilder;

        private const string DataPointPrefix = "valueCustomized_";

        /// <summary>
        /// Gets the name of the background job.
        /// </summary>
        public string Name { get; } = "StatusReportJob";

        /// <summary>
        /// Gets the run interval for the current background job.
        /// </summary>
        /// <remarks>
        /// This is set for every three hours.
        /// </remarks>
        public TimeSpan Interval { get; } = TimeSpan.FromHours(3);

        /// <summary>
        /// Initializes a new instance of the <see cref="StatusReportJob"/> class.
        /// </summary>
        /// <param name="counterCollection">The counter collection.</param>
        /// <param name="telemetryCollector">The telemetry collector.</param>
        /// <param name="dynamicTags">The dynamic tags generator.</param>
        /// <param name="configuration">The configuration manager.</param>
        /// <param name="translationBuilder">The configuration translation builder.</param>
        public StatusReportJob(IMetricCounterCollection counterCollection, ITelemetryCollector telemetryCollector, IStatusReportDynamicTags dynamicTags, IConfiguration configuration, ITranslationBuilder translationBuilder)
        {
            _counterCollection = counterCollection;
            _telemetryCollector = telemetryCollector;
            _translationBuilder = translationBuilder;
            _dynamicTags = dynamicTags;
            _configuration = configuration;
        }

        /// <summary>
        /// Gathers the summary counters and queues them as a status report metric.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="jobContext">The context for this job's execution.</param>
        public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            var counters = await _counterCollection.GetCounters(cancellationToken).ConfigureAwait(false);
            var tags = new Dictionary<string, string>
                {
                    { "reportVersion", "v1" }
                };

            // A ten-second limit is passed so gathering the dynamic tags stays bounded within each
            // run.
            var additionalTags = await _dynamicTags.GetTags(cancellationToken, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            foreach (var tag in additionalTags)
            {
                // Dictionary.Add throws if a dynamic tag repeats a key already present, such as
                // "reportVersion", and that aborts the whole report.
                tags.Add(tag.Key, tag.Value);
            }

            var settings = GetNonDefaultConfigSettings();
            foreach (var item in settings)
            {
                // Prefixed keys cannot collide with each other, but Add would still throw if a
                // dynamic tag already used the same prefixed name.
                tags.Add(item.Key, item.Value);
            }

            _telemetryCollector.QueueMetric("status-report", counters.ToDictionary(x => x.Key, x => x.Value), tags);
            Logger.Trace($"Queued {counters.Count} introspection counters.");
        }

        /// <summary>
        /// Builds one tag per configuration key whose resolved value came from a user-facing
        /// source, skipping the excluded credential and endpoint keys.
        /// </summary>
        private Dictionary<string, string> GetNonDefaultConfigSettings()
        {
            var settings = new Dictionary<string, string>();

            foreach (var key in _configuration.GetKeys())
            {
                // Keys are lowercased before the lookup, so exclusions match in any case; entries
                // in Exclusions must therefore be written in lowercase.
                if (Exclusions.Contains(key.ToLower()))
                {
                    continue;
                }

                var translation = _translationBuilder.Build(key);
                var itemRequest = new ConfigurationRequest(typeof(string), key, translation.TranslatedDialects);

                var item = _configuration.RequestValue(itemRequest, true);
                if (!item.Resolved)
                {
                    continue;
                }

                // A value with no provider cannot be attributed to a source, so it is left out
                // rather than reported.
                if (item.Provider == null)
                {
                    continue;
                }

                // Values from the defaults or internal sources are not user changes, so only
                // overridden settings are reported.
                if (item.Provider.FriendlyName == "defaults")
                {
                    continue;
                }

                if (item.Provider.FriendlyName == "internal")
                {
                    continue;
                }

                // Only the name of the source is recorded, never the setting's value. For example,
                // key "agent.mode" becomes tag "valueCustomized_agent.mode" holding that source's
                // friendly name.
                settings.Add(DataPointPrefix + key, item.Provider.FriendlyName);
            }

            return settings;
        }
    }
}
