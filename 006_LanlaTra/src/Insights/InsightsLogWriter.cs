/*
 * Writes findings as JSON insight records to the "WellKnown.Insights" logger, but only while a
 * configuration flag is on. The constructor reads the flag and subscribes to configuration
 * changes, so the flag is re-read whenever that key changes. Dispose removes the subscription.
 * Each finding is copied through a JSON round trip, mapped onto the smaller insight models,
 * wrapped in an Insight and serialized.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.Finding;
using LanlaTra.Insights.Models;
using System;
using System.Linq;
using NLog;

namespace LanlaTra.Insights
{
    /// <summary>
    /// Logs well known Insights JSON output.
    /// </summary>
    public class InsightsLogWriter : IInsightsLogWriter, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger ( "WellKnown.Insights" );
        private readonly IConfiguration _config;
        /// <summary>
        /// Set by Configure, from the constructor and from change events.
        /// </summary>
        private bool _enabled;

        public InsightsLogWriter(IConfiguration config)
        {
            _config = config;
            config.ConfigChanged += OnConfigChanged;
            Configure();
        }

        public void LogFinding(FindingDTM finding)
        {
            if (!_enabled)
            {
                return;
            }

            // The lambda delays the copy, mapping and serialization until NLog actually emits the
            // Info message.
            Logger.Info ( () =>
            {
                // Serializing and then deserializing gives a separate object, so mapping works on
                // a snapshot rather than the caller's instance.
                var findingClone = JsonUtil.DeserializeObject<FindingDTM>(JsonUtil.SerializeObject(finding));
                var mappedFinding = MapFinding (findingClone);
                var insight = new Insight { Type = InsightType.Finding, Data = mappedFinding };
                return JsonUtil.SerializeObject ( insight );
            } );
        }

        private void Configure()
        {
            _enabled = _config.GetBoolValue("agent.dotnet.secret.log_agent_insights");
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only a change to this key causes a re-read. Other configuration changes leave the
            // flag as it is.
            if (e.ChangedValueKeys.Contains ( "agent.dotnet.secret.log_agent_insights" ))
            {
                Configure();
            }
        }

        /// <summary>
        /// Any exception during mapping, such as a null Events, Routes, EventSources or
        /// Observations list, is logged here and null is returned. The caller still logs the
        /// Insight, with Data set to null.
        /// </summary>
        private static InsightFinding MapFinding(FindingDTM finding)
        {
            try
            {
                var mappedFinding = new InsightFinding
                {
                    Tags = finding.Tags,
                    RuleId = finding.RuleId,
                    Events = finding.Events.Select(e => new InsightEvent
                    {
                        Type = e.Type,
                        Action = e.Action,
                        Signature = e.Signature?.Signature,
                        Source = e.Source,
                        Target = e.Target,
                        Time = e.Time,
                        EventSources = e.EventSources.Select(s => new InsightEventSource
                        {
                            SourceName = s.SourceName,
                            SourceType = s.SourceType
                        }).ToList()
                    }).ToList(),
                    Routes = finding.Routes.Select(r => new InsightRoute
                    {
                        Signature = r.Signature,
                        Observations = r.Observations.Select(o => new InsightRouteObservation
                        {
                            Url = o.Url,
                            Verb = o.Verb
                        }).ToList()
                    }).ToList()
                };

                return mappedFinding;
            }
            catch (Exception e)
            {
                DalteNo.Logs.Logging.GlobalLogger.Error(e, "Exception while mapping Finding.");
            }

            return null;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
