/*
 * Collects the protection settings: a master enabled flag, log enhancers, a bot-blocker flag, IP
 * deny and allow lists, syslog settings, rule definitions and bot block definitions. The IP lists
 * travel under the wire keys ipBlacklists and ipWhitelists, while the properties are named
 * IpDenylists and IpAllowlists. Equals compares two settings objects by value, passing each list
 * to CollectionUtil.IsSameList and the syslog settings to object.Equals.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using DalteNo.TeamServerMessages.Protect.Syslog;
using DalteNo.Utilities;


namespace DalteNo.TeamServerMessages.Protect
{
    [DataContract]
    public class ProtectFeatures
    {
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "logEnhancers")]
        public List<LogEnhancer> LogEnhancers { get; set; } = new List<LogEnhancer>();

        /// <summary>
        /// BotBlocker is a single on/off flag under the hyphenated key bot-blocker; the individual
        /// bot definitions are in BotBlocks.
        /// </summary>
        [DataMember(Name = "bot-blocker")]
        public bool BotBlocker { get; set; }

        [DataMember(Name = "ipBlacklists")]
        public List<IPFilter> IpDenylists { get; set; } = new List<IPFilter>();

        [DataMember(Name = "ipWhitelists")]
        public List<IPFilter> IpAllowlists { get; set; } = new List<IPFilter>();

        [DataMember(Name = "syslog")]
        public ProtectSyslog ProtectSyslog { get; set; }

        /// <summary>
        /// RuleDefinitions and BotBlocks have no initializer, so unlike the three lists above they
        /// stay null until assigned.
        /// </summary>
        [DataMember (Name = "ruleDefinitionList")]
        public List<ProtectRuleDefinition> RuleDefinitions { get; set; }

        [DataMember(Name = "botBlockers")]
        public List<BotBlockDefinition> BotBlocks { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            ProtectFeatures other = (ProtectFeatures) obj;
            // object.Equals treats two null syslog settings as equal and a single null as unequal
            // before it calls ProtectSyslog.Equals.
            return
                Enabled == other.Enabled
                && BotBlocker == other.BotBlocker
                && CollectionUtil.IsSameList(LogEnhancers, other.LogEnhancers)
                && CollectionUtil.IsSameList(IpDenylists, other.IpDenylists)
                && CollectionUtil.IsSameList(IpAllowlists, other.IpAllowlists)
                && object.Equals(ProtectSyslog, other.ProtectSyslog)
                && CollectionUtil.IsSameList(RuleDefinitions, other.RuleDefinitions)
                && CollectionUtil.IsSameList(BotBlocks, other.BotBlocks);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    
}
