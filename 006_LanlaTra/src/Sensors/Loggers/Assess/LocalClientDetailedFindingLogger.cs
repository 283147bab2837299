/*
 * Writes findings as JSON to a dedicated NLog logger when detailed finding logging is switched on.
 * The on/off state is computed at construction and computed again whenever either of its two
 * configuration keys changes. Each logged finding is copied through a JSON round trip. The copy's
 * event object, return and argument values are then Base64-decoded to UTF-8 text before the copy
 * is serialized.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using LanlaTra.Sensors.Loggers.Assess.FileLogging;
using NLog;
using System;
using System.Dynamic;

namespace LanlaTra.Sensors.Loggers.Assess
{
    public class LocalClientDetailedFindingLogger
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("WellKnown.DetailedFindings");

        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        /// <summary>
        /// Written by Configure, which runs from the constructor and from config-change events, and
        /// read by LogFinding.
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
                    // The JSON round trip yields a separate object graph, so decoding below does
                    // not alter the finding the caller passed in.
                    FindingDTM copy = JsonUtil.DeserializeObject<FindingDTM>(JsonUtil.SerializeObject(finding));
                    Base64DecodeFinding(copy);
                    return JsonUtil.SerializeObject(copy);
                });
            }
        }

        private void Configure()
        {
            // All three must hold: the detailed-findings switch, assess enabled, and a runtime
            // that is Azure, .NET Core or not IIS-only. The runtime flags are read again only when
            // one of the two watched keys changes.
            _enabled = _config.GetBoolValue("agent.dotnet.secret.log_detailed_findings") &&
                _config.GetBoolValue("assess.enable") &&
                (_runtimeUtil.AzureEnvironment || _runtimeUtil.NetCore || !_runtimeUtil.IisOnly);
        }


        private void Config_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("assess.enable") ||
                e.ChangedValueKeys.Contains("agent.dotnet.secret.log_detailed_findings"))
            {
                Configure();
            }
        }

        /// <summary>
        /// One malformed value stops decoding of the remaining events; the error is logged and the
        /// partly decoded copy is still serialized.
        /// </summary>
        private static void Base64DecodeFinding(FindingDTM finding)
        {
            var events = finding.Events;
            if (events != null && events.Count > 0)
            {
                try
                {
                    foreach (EventDTM eventDTM in events)
                    {
                        Base64DecodeObject(eventDTM.Object);
                        Base64DecodeObject(eventDTM.Ret);
                        if (eventDTM.Args != null)
                        {
                            foreach (ObjectDTM o in eventDTM.Args)
                            {
                                Base64DecodeObject(o);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.LogError("Exception while base64 encoding Finding events: {0} ", e);
                }
            }
        }

        private static void Base64DecodeObject(ObjectDTM o)
        {
            // Null objects and null or empty values are left unchanged; a value of aGk= becomes
            // hi.
            if (o != null && !string.IsNullOrEmpty(o.Value))
            {
                o.Value = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(o.Value));
            }
        }
    }
}
