/*
 * Writes a JSON copy of each finding to its own NLog logger, but only while the two config flags
 * below are on and the runtime condition holds. The constructor sets the on/off state and then
 * keeps it current through the config change event. LogFinding makes a copy of the finding and
 * turns the base64 text held in each event's object, return value and arguments back into plain
 * text. Because it edits only the copy, the caller's finding keeps its encoded values.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanlaTra.Sensors.Loggers.Assess
{
    public class LocalClientDetailedFindingLogger
    {
        /// <summary>
        /// Findings go to the logger named "LocalClientDetailedFindings" rather than the general
        /// Logging calls, so NLog rules can send them to their own target.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("LocalClientDetailedFindings");

        private readonly IConfiguration _config;

        private readonly IRuntimeUtil _runtimeUtil;

        /// <summary>
        /// Configure writes this in the constructor and again on relevant config changes;
        /// LogFinding only reads it.
        /// </summary>
        private bool _enabled;

        public LocalClientDetailedFindingLogger(IConfiguration config, IRuntimeUtil runtimeUtil)
        {
            _config = config;
            _runtimeUtil = runtimeUtil;
            config.ConfigChanged += Config_ConfigChanged;
            
            Configure();
        }

        public void LogFinding(FindingDTM finding)
        {
            if (_enabled)
            {
                Logger.Always(() =>
                              {
                                  // The serialize/deserialize round trip makes a deep copy, so the
                                  // decoding below never changes the finding the caller passed in.
                                  FindingDTM deserializedFinding = JsonUtil.DeserializeObject<FindingDTM>(JsonUtil.SerializeObject(finding));
                                  Base64DecodeFinding(deserializedFinding);
                                  return JsonUtil.SerializeObject(deserializedFinding);
                              });
            }
        }

        private void Configure()
        {
            // All three conditions must hold; for example, with assess_enable off nothing is
            // logged even if detailed findings are on.
            _enabled = _config.GetBoolValue(telrario.agent_dotnet_secret_log_detailed_findings) && _config.GetBoolValue(telrario.assess_enable) &&
                       (_runtimeUtil.AzureEnvironment || _runtimeUtil.NetCore || !_runtimeUtil.IisOnly);

        }

        private void Config_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only these two keys affect the flag; the runtime values are treated as fixed for the
            // process.
            if (e.ChangedValueKeys.Contains(telrario.agent_dotnet_secret_log_detailed_findings) || e.ChangedValueKeys.Contains(telrario.assess_enable))
            {
                Configure();
            }
        }

        private static void Base64DecodeFinding(FindingDTM finding)
        {
            List<EventDTM> events = finding.Events;

            // A null or empty event list leaves the copy as it is, and it is logged unchanged.
            if (events != null && events.Count > 0)
            {
                // The try covers the whole loop, so the first invalid base64 value
                // (FormatException) stops all later decoding, while values already decoded stay
                // decoded and the copy is still logged.
                try
                {
                    foreach (EventDTM evt in events)
                    {
                        Base64DecodeObject(evt.Object);
                        Base64DecodeObject(evt.Ret);
                        if (evt.Args != null)
                        {
                            foreach (ObjectDTM arg in evt.Args)
                            {
                                Base64DecodeObject(arg);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.LogError("Error decoding finding events: {0}", e);
                }
            }
        }

        private static void Base64DecodeObject(ObjectDTM o)
        {
            if(o == null) { return; }

            // Null or empty values are skipped, since there is nothing to decode.
            if (string.IsNullOrEmpty(o.Value) == false)
            {
                // The decoded bytes are read as UTF-8 text.
                o.Value = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(o.Value));
            }
        }
    }
}
