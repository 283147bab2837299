/*
 * Logs findings as JSON insight records when one boolean configuration setting is on. The
 * constructor reads that setting and subscribes to configuration changes, so the flag follows
 * later updates until Dispose unsubscribes. Each finding is copied through a JSON round trip,
 * mapped to the insight models, wrapped in an Insight marked as a finding, and serialized as the
 * log message.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Insights;
using DalteNo.Insights.Models;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.Finding;
using LanlaTra.Insights.Models;
using NLog;
using System;
using System.Linq;

namespace LanlaTra.Insights
{
    public class InsightsLogWriter : IInsightsLogWriter, IDisposable
    {
        /// <summary>
        /// This is a static field, so every writer instance sends its records to this one named
        /// logger.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("WellKnown.Insights");

        private readonly IConfiguration _config;
        /// <summary>
        /// Only Configure sets this flag, and LogFinding reads it to decide whether anything is
        /// logged.
        /// </summary>
        private bool _enabled;

        /// <summary>
        /// Construct an insights log with a config
        /// </summary>
        public InsightsLogWriter(IConfiguration config)
        {
            _config = config;

            // The subscription keeps a reference to this writer in the configuration until Dispose
            // removes it.
            _config.ConfigChanged += OnConfigChanged;

            Configure();
        }

        /// <summary>
        /// Log a finding.  Checks the configuration to ensure this is enabled
        /// </summary>
        public void LogFinding(FindingDTM finding)
        {
            // When the flag is off, nothing is built. When it is on, the message is built inside a
            // callback, so the copy, mapping and serialization run only when the logger evaluates
            // it.
            if (_enabled)
                Logger.Info(() => {
                    // Performing a jankey deep clone to ensure we do not change the finding externally
                    var insightFinding = MapFinding(JsonUtil.DeserializeObject<FindingDTM>(JsonUtil.SerializeObject(finding)));

                    // If mapping failed, insightFinding is null and the insight is still logged,
                    // with null Data.
                    var insight = new Insight
                    {
                        Type = InsightType.Finding,
                        Data = insightFinding
                    };

                    return JsonUtil.SerializeObject(insight);
                });
        }

        /// <summary>
        /// Configure based on the config
        /// </summary>
        private void Configure()
        {
            // Each call replaces the flag with the setting's current boolean value.
            _enabled = _config.GetBoolValue("agent.dotnet.secret.log_agent_insights");
        }

        /// <summary>
        /// Respond to a config change
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to other keys leave the flag untouched.
            if (e.ChangedValueKeys.Contains("agent.dotnet.secret.log_agent_insights"))
            {
                Configure();
            }
        }

        /// <summary>
        /// Convert a FindingDTM to an Insight finding
        /// </summary>
        /// <param name="finding">Finding data to convert</param>
        private static InsightFinding MapFinding(FindingDTM finding)
        {
            try
            {
                // A null Events, Routes, EventSources or Observations collection makes Select
                // throw, and the catch turns that into a null result rather than a partial
                // finding. ToList runs each sequence here, inside the try, so mapping errors are
                // caught now and not later during serialization.
                return new InsightFinding()
                {
                    Tags = finding.Tags,
                    RuleId = finding.RuleId,
                    Events = finding.Events.Select(e => new InsightEvent()
                    {
                        Type = e.Type,
                        Action = e.Action,
                        Signature = e.Signature?.Signature,
                        EventSources = e.EventSources.Select(s =>
                            new InsightEventSource
                            {
                                SourceName = s.SourceName,
                                SourceType = s.SourceType
                            }
                        ).ToList(),
                        Source = e.Source,
                        Target = e.Target,
                        Time = e.Time
                    }).ToList(),
                    Routes = finding.Routes.Select(r => new InsightRoute()
                    {
                        Signature = r.Signature,
                        Observations = r.Observations.Select(o =>
                            new InsightRouteObservation
                            {
                                Url = o.Url,
                                Verb = o.Verb
                            }
                        ).ToList()
                    }).ToList()
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception while mapping Finding.");
            }
            // Reached only after an exception has been logged.
            return null;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // remove our change handler
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
