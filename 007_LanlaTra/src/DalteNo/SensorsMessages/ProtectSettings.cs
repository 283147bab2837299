using System.Collections.Generic;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.SensorsMessages
{
    /// <summary>
    /// Holds protection options, either set one by one or copied from a ProtectFeatures instance:
    /// the enable flag, log enhancers, IP deny and allow lists, rule definitions and bot blocks.
    /// </summary>
    public class ProtectSettings
    {
        /// <summary>
        /// The true default applies only to the parameterless constructor; the features constructor
        /// overwrites it.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public List<LogEnhancer> LogEnhancers { get; set; }
        public List<IPFilter> IpDenylists { get; set; }
        public List<IPFilter> IpAllowlists { get; set; }
        public List<ProtectRuleDefinition> RuleDefinitions { get; set; }
        public List<BotBlockDefinition> BotBlocks { get; set; }

        public ProtectSettings() { }

        /// <summary>
        /// The lists are assigned by reference, so these settings and the source features share the
        /// same list instances. A null features argument throws.
        /// </summary>
        public ProtectSettings(ProtectFeatures features)
        {
            Enabled = features.Enabled;
            LogEnhancers = features.LogEnhancers;
            IpDenylists = features.IpDenylists;
            IpAllowlists = features.IpAllowlists;
            RuleDefinitions = features.RuleDefinitions;
            BotBlocks = features.BotBlocks;
        }
    }
}
