/*
 * Describes sensor configuration carried over protobuf: a version number, a string map of values,
 * and protect and searcher settings. ProtectSettings bundles the lists of protect features.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using ProtoBuf;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public class SensorConfigDTO
    {
        [ProtoMember(1)]
        public int ConfigVersion { get; set; }

        [ProtoMember(2)]
        public SerializableDictionary<string, string> Values { get; set; }

        /// <summary>
        /// XmlIgnore drops this from XmlSerializer output, while protobuf still carries it as
        /// member 3; the same holds for SearcherSettings.
        /// </summary>
        [XmlIgnore]
        [ProtoMember(3)]
        public ProtectSettings Protect { get; set; }

        [XmlIgnore]
        [ProtoMember(4)]
        public ProtectSearcherSettings SearcherSettings { get; set; }
    }

    [ProtoContract]
    public class ProtectSettings
    {
        /// <summary>
        /// Leaves every list null.
        /// </summary>
        public ProtectSettings() { }

        /// <summary>
        /// Assigns each list exactly as features returns it; no new lists are created here.
        /// </summary>
        public ProtectSettings(ProtectFeatures features)
        {
            LogEnhancers = features.LogEnhancers;
            IpBlacklists = features.IpBlacklists;
            IpWhitelists = features.IpWhitelists;
            RuleDefinitions = features.RuleDefinitions;
            BotBlocks = features.BotBlocks;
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
