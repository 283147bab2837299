/*
 * Holds a feature configuration response, made of a Features tree, a success flag, messages and a
 * rules version, plus a factory for fallback defaults.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.TeamServerMessages.ServerStartup;

namespace DalteNo.TeamServerMessages {
    [DataContract]
    public class ServerFeatureConfig {
        [DataMember(Name = "features")]
        public Features Features { get; set; }

        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "messages")]
        public IList<object> Messages { get; set; }

        [DataMember(Name = "rulesVersion")]
        public string RulesVersion { get; set; }

        /// <summary>
        /// Builds a new object on every call, so callers may change the result without affecting
        /// later defaults; RulesVersion is left null and Messages starts empty.
        /// </summary>
        public static ServerFeatureConfig GetDefaultSettings() {
            var ret = new ServerFeatureConfig();
            ret.Features = new Features();
            ret.Success = true;
            ret.Messages = new List<object>();
            ret.Features.LogLevel = TeamServerLogLevel.WARN;
            // Sampling is switched off but still carries baseline 5, frequency 5 and window 180;
            // ResponseFrequency is not set and so stays 0.
            ret.Features.Assess = new AssessFeatures {
                Enabled = true,
                Sampling = new SamplingSettings {
                    Enabled = false,
                    Baseline = 5,
                    Frequency = 5,
                    Window = 180
                },
                Sanitizers = new List<Sanitizer>(),
                Stacktraces = SaveStacktraces.ALL,
                Validators = new List<Validator>()
            };
            ret.Features.Inventory = new InventoryFeatures() {
                Activity = true,
                Libraries = true,
                MonitorDb = true,
                MonitorLdap = true,
                MonitorWebCalls = true
            };
            // Protect starts enabled with the bot blocker on, and its IP denylist, allowlist and
            // log enhancer lists start as empty lists rather than null.
            ret.Features.Protect = new ProtectFeatures {
                Enabled = true,
                BotBlocker = true,
                IpDenylists = new List<IPFilter>(),
                IpAllowlists = new List<IPFilter>(),
                LogEnhancers = new List<LogEnhancer>()
            };
            return ret;
        }
    }
}
