/*
 * Writes findings as JSON to a dedicated detailed-findings log when configuration enables it. The
 * constructor subscribes to configuration changes and computes the enable flag. A change to either
 * of the two governing keys recomputes the flag. LogFinding copies the finding, then decodes the
 * base64 value of each event's object, return value and arguments into UTF-8 text on that copy,
 * and serializes the result.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using NLog;
using System;
using System.Text;

namespace LanlaTra.Sensors.Loggers.Assess
{
    public class LocalClientDetailedFindingLogger
    {
        private readonly IConfiguration config;
        private readonly IRuntimeUtil runtimeUtil;
        private static readonly ILogger logger = NLogManager.CreateLogger("WellKnown.DetailedFindings");

        private bool logDetailedFindings;

        public LocalClientDetailedFindingLogger(IConfiguration config, IRuntimeUtil runtimeUtil)
        {
            this.config = config;
            this.runtimeUtil = runtimeUtil;
            config.ConfigChanged += ConfigChanged;
            Refresh();
        }

        public void LogFinding(FindingDTM finding)
        {
            if (logDetailedFindings)
            {
                logger.Always(() =>
                {
                    // The JSON round trip makes a separate copy, so decoding the values below
                    // leaves the caller's finding unchanged.
                    var modifiedFinding = JsonUtil.DeserializeObject<FindingDTM>(JsonUtil.SerializeObject(finding));
                    Base64EncodeEvents(modifiedFinding);
                    return JsonUtil.SerializeObject(modifiedFinding);

                });
            }
        }

        private void Refresh()
        {
            // Both settings must be true, and the runtime must be Azure or .NET Core, or not
            // IIS-only.
            logDetailedFindings = config.GetBoolValue("agent.dotnet.secret.log_detailed_findings")
                && config.GetBoolValue("assess.enable")
                && (runtimeUtil.AzureEnvironment || runtimeUtil.NetCore || !runtimeUtil.IisOnly);
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("assess.enable") ||
                e.ChangedValueKeys.Contains("agent.dotnet.secret.log_detailed_findings"))
            {
                Refresh();
            }
        }

        private static void Base64EncodeEvents(FindingDTM finding)
        {
            var events = finding.Events;
            if (events == null || events.Count <= 0)
            {
                return;
            }

            // A value that is not valid base64 throws. The catch logs it and stops, so events
            // before it stay decoded and later ones keep their base64 text.
            try
            {
                foreach (var evt in events)
                {
                    Base64EncodeObject(evt.Object);
                    Base64EncodeObject(evt.Ret);
                    if (evt.Args != null)
                    {
                        foreach (var arg in evt.Args)
                        {
                            Base64EncodeObject(arg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogError("Exception while base64 encoding Finding events: {0} ", ex);
            }
        }

        private static void Base64EncodeObject(ObjectDTM dto)
        {
            // Null or empty values are left untouched, since there is nothing to decode.
            if (dto == null || string.IsNullOrEmpty(dto.Value))
            {
                return;
            }

            dto.Value = Encoding.UTF8.GetString(Convert.FromBase64String(dto.Value));
        }
    }
}
