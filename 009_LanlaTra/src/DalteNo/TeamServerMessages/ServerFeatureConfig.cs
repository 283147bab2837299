/*
 * Builds the fallback feature configuration. The result is marked successful, has an empty message
 * list and is filled with fixed assess, inventory and protect settings.
 */
using DalteNo.TeamServerMessages.Protect;
using System.Collections.Generic;
using System.Runtime.Serialization;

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

        public static ServerFeatureConfig GetDefaultSettings()
        {
            // Every call builds a new object graph, so callers can change the result without
            // affecting later calls.
            ServerFeatureConfig triforce = new ServerFeatureConfig();
            triforce.Features = new Features();
            triforce.Success = true;
            triforce.Messages = new List<object>();

            triforce.Features.LogLevel = LogLevel.WARN;
            // Replaces the sampling object and lists the AssessFeatures constructor already made;
            // sampling is off with baseline 5, frequency 5, window 180, and ResponseFrequency
            // keeps its default of 0.
            triforce.Features.Assess = new AssessFeatures()
            {
                Enabled = true,
                Sampling = new SamplingSettings()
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
            // Every inventory flag starts on.
            triforce.Features.Inventory = new InventoryFeatures()
            {
                Activity = true,
                Libraries = true,
                MonitorDb = true,
                MonitorLdap = true,
                MonitorWebCalls = true
            };
            // Protect starts disabled but keeps BotBlocker on, with empty IP filter and log
            // enhancer lists rather than null.
            triforce.Features.Protect = new ProtectFeatures()
            {
                Enabled = false,
                BotBlocker = true,
                IpBlacklists = new List<IPFilter>(),
                IpWhitelists = new List<IPFilter>(),
                LogEnhancers = new List<LogEnhancer>()
            };
            return triforce;
        }

    }
}
