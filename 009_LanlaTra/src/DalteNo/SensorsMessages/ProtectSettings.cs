/*
 * Protobuf container for protect-feature lists: log enhancers, IP blacklists and whitelists, rule
 * definitions and bot blocks. It is either filled from a ProtectFeatures object or created empty
 * for deserialization.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Protect;
using ProtoBuf;


namespace DalteNo.SensorsMessages
{
    [ProtoContract()]
    public class ProtectSettings
    {
        /// <summary>
        /// A null features argument throws a NullReferenceException on the first property read.
        /// </summary>
        public ProtectSettings(ProtectFeatures features)
        {
            LogEnhancers = features.LogEnhancers;
            IpBlacklists = features.IpBlacklists;
            IpWhitelists = features.IpWhitelists;
            RuleDefinitions = features.RuleDefinitions;
            BotBlocks = features.BotBlocks;
        }

        /// <summary>
        /// Leaves every list null, so code that reads these settings must handle missing lists.
        /// </summary>
        public ProtectSettings()
        {

        }

        [ProtoMember(1)]
        public List<LogEnhancer> LogEnhancers { get; set; }
        
        [ProtoMember(2)]
        public List<IPFilter> IpBlacklists { get; set; }

        [ProtoMember(3)]
        public List<IPFilter> IpWhitelists { get; set; }

        [ProtoMember(4)]
        public List<ProtectRuleDefinition> RuleDefinitions { get; set; }

        [ProtoMember(5)]
        public List<BotBlockDefinition> BotBlocks { get; set; }
    }
}
