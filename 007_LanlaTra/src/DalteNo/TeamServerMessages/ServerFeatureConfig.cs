/*
 * Server feature configuration message: a Features tree, a success flag, a list of messages and a
 * rules version string. GetDefaultSettings builds a complete configuration for use when no
 * server-supplied one exists. It sets the log level to warning and enables assessment with every
 * stack trace saved. Sampling is present but off, all inventory monitoring is on, and protection
 * is on with bot blocking and empty filter and enhancer lists. Each call builds new objects
 * throughout, so a caller can change the result without touching any other copy.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.TeamServerMessages.ServerStartup;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class ServerFeatureConfig
    {
        [DataMember(Name = "features")]
        public Features Features { get; set; }

        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "messages")]
        public IList<object> Messages { get; set; }

        [DataMember(Name = "rulesVersion")]
        public string RulesVersion { get; set; }

        /// <summary>
        /// Features must be assigned before its LogLevel and sub-features are set, or those
        /// assignments would dereference null. RulesVersion is left null.
        /// </summary>
        public static ServerFeatureConfig GetDefaultSettings()
        {
            var defaults = new ServerFeatureConfig();
            defaults.Features = new Features();
            defaults.Success = true;
            defaults.Messages = new List<object>();
            defaults.Features.LogLevel = LogLevel.WARN;

            // Sampling is disabled but still gets concrete numbers (baseline 5, frequency 5,
            // window 180), so code that reads them never finds a missing object.
            defaults.Features.Assess = new AssessFeatures
            {
                Enabled = true,
                Sampling = new SamplingSettings
                {
                    Enabled = false,
                    Baseline = 5,
                    Frequency = 5,
                    Window = 180
                },
                Sanitizers = new List<Sanitizer>(),
                Stacktraces = SaveStacktraces.ALL,
                Validators = new List<Validator>()
            };

            defaults.Features.Inventory = new InventoryFeatures
            {
                Activity = true,
                Libraries = true,
                MonitorDb = true,
                MonitorLdap = true,
                MonitorWebCalls = true
            };

            // The allowlist, denylist and log-enhancer lists start empty rather than null, so
            // callers can add items or iterate straight away.
            defaults.Features.Protect = new ProtectFeatures
            {
                Enabled = true,
                BotBlocker = true,
                IpDenylists = new List<IPFilter>(),
                IpAllowlists = new List<IPFilter>(),
                LogEnhancers = new List<LogEnhancer>()
            };

            return defaults;
        }
    }
}
