/*
 * Holds protection settings, either built with protection enabled by default or copied from a
 * ProtectFeatures message.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Model
{
    public class ProtectSettings
    {
        public ProtectSettings(){}

        public ProtectSettings(ProtectFeatures features)
        {
            // The lists are assigned by reference, so later changes to the source lists show up
            // here. Enabled replaces the default of true with the value from the features.
            LogEnhancers = features.LogEnhancers;
            IpDenylists = features.IpDenylists;
            IpAllowlists = features.IpAllowlists;
            RuleDefinitions = features.RuleDefinitions;
            BotBlocks = features.BotBlocks;
            Enabled = features.Enabled;
        }
        public bool Enabled { get; set; } = true;
        public List<LogEnhancer> LogEnhancers { get; set; }
        public List<IPFilter> IpDenylists { get; set; }
        public List<IPFilter> IpAllowlists { get; set; }
        public List<ProtectRuleDefinition> RuleDefinitions { get; set; }
        public List<BotBlockDefinition> BotBlocks { get; set; }
    }
}
