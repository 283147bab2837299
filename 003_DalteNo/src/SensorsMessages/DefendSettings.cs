/*
 * Protobuf message that holds the Protect lists: log enhancers, IP block and allow lists, rule
 * definitions and bot blocks. Each list sits under a fixed field number that the wire format
 * depends on.
 */
using DalteNo.TeamServerMessages.Protect;
namespace DalteNo.SensorsMessages
{
    using System.Collections.Generic;

    using DalteNo.TeamServerMessages;

    using ProtoBuf;

    [ProtoContract]
    public class DefendSettings
    {
        public DefendSettings()
        {
        }

        /// <summary>
        /// Copies only the five list references from a Defend, so the lists are shared rather than
        /// cloned. Enabled, BotBlocker and DefendSyslog are not carried over. A null features
        /// throws.
        /// </summary>
        public DefendSettings(Defend features)
        {
            this.LogEnhancers = features.LogEnhancers;
            this.IpBlacklists = features.IpBlacklists;
            this.IpWhitelists = features.IpWhitelists;
            this.RuleDefinitions = features.RuleDefinitions;
            this.BotBlocks = features.BotBlocks;
        }

        [ProtoMember(1)]
        public List<LogEnhancer> LogEnhancers { get; set; }

        [ProtoMember(2)]
        public List<IPFilter> IpBlacklists { get; set; }

        [ProtoMember(3)]
        public List<IPFilter> IpWhitelists { get; set; }

        [ProtoMember(4)]
        public List<DefendRuleDefinition> RuleDefinitions { get; set; }

        [ProtoMember(5)]
        public List<BotBlockDefinition> BotBlocks { get; set; }
    }
}
