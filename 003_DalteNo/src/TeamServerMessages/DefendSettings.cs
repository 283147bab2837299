/*
 * Defend is the data-contract form of the Protect settings: enabled flags, log enhancers, IP
 * lists, syslog settings, rule definitions and bot blocks. Its Equals compares all of these, while
 * IdentifyChangedKeys reports only Enabled, BotBlocker and the syslog fields as named keys.
 * DefendRuleDefinition pairs a rule name with pattern and keyword searchers and is mapped for both
 * protobuf and data contracts.
 */
using DalteNo.TeamServerMessages.Protect;
namespace DalteNo.TeamServerMessages
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using DalteNo.Utilities;

    using ProtoBuf;

    [DataContract]
    public class Defend
    {
        /// <summary>
        /// Starts the three filter lists empty. RuleDefinitions, BotBlocks and DefendSyslog stay
        /// null until they are set.
        /// </summary>
        public Defend()
        {
            this.LogEnhancers = new List<LogEnhancer>();
            this.IpBlacklists = new List<IPFilter>();
            this.IpWhitelists = new List<IPFilter>();
        }

        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Serialized as bot-blocker, the only hyphenated name among these members.
        /// </summary>
        [DataMember(Name = "bot-blocker")]
        public bool BotBlocker { get; set; }

        [DataMember(Name = "logEnhancers")]
        public List<LogEnhancer> LogEnhancers { get; set; }

        [DataMember(Name = "ipBlacklists")]
        public List<IPFilter> IpBlacklists { get; set; }

        [DataMember(Name = "ipWhitelists")]
        public List<IPFilter> IpWhitelists { get; set; }

        [DataMember(Name = "syslog")]
        public DefendSyslog DefendSyslog { get; set; }

        [DataMember(Name = "ruleDefinitionList")]
        public List<DefendRuleDefinition> RuleDefinitions { get; set; }

        [DataMember(Name = "botBlockers")]
        public List<BotBlockDefinition> BotBlocks { get; set; }

        /// <summary>
        /// Checks the exact type first, so a subclass instance never equals a base instance. After
        /// that it compares the flags, the lists and the syslog settings.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            var other = (Defend)obj;

            // The static Equals used for DefendSyslog returns true when both are null and false
            // when only one is. Otherwise it calls DefendSyslog.Equals.
            return
                this.Enabled == other.Enabled
                && this.BotBlocker == other.BotBlocker
                && CollectionUtil.IsSameList(this.LogEnhancers, other.LogEnhancers)
                && CollectionUtil.IsSameList(this.IpBlacklists, other.IpBlacklists)
                && CollectionUtil.IsSameList(this.IpWhitelists, other.IpWhitelists)
                && Equals(this.DefendSyslog, other.DefendSyslog)
                && CollectionUtil.IsSameList(this.RuleDefinitions, other.RuleDefinitions)
                && CollectionUtil.IsSameList(this.BotBlocks, other.BotBlocks);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Appends a config key for each field that differs from other. It never clears
        /// changedKeys, so calling it twice adds the keys twice, and other must not be null. For
        /// example, Enabled true here and false in other adds protect.enable only.
        /// </summary>
        internal void IdentifyChangedKeys(Defend other, List<string> changedKeys)
        {
            // ENABLED
            if (this.Enabled != other.Enabled)
            {
                changedKeys.Add("protect.enable");
            }

            if (this.BotBlocker != other.BotBlocker)
            {
                changedKeys.Add("protect.rules.bot-blocker.enable");
            }

            // Syslog keys are checked only when both sides have syslog settings. If either side is
            // null, nothing is added for syslog.
            if (this.DefendSyslog != null && other.DefendSyslog != null)
            {
                this.DefendSyslog.IdentifyChangedKeys(other.DefendSyslog, changedKeys);
            }
        }
    }

    [ProtoContract]
    [DataContract]
    public class DefendRuleDefinition
    {
        [ProtoMember(1)]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [ProtoMember(2)]
        [DataMember(Name = "patterns")]
        public List<PatternSearcher> Patterns { get; set; }

        [ProtoMember(3)]
        [DataMember(Name = "keywords")]
        public List<KeywordSearcher> Keywords { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            var other = (DefendRuleDefinition)obj;

            // Name is compared with string ==, so two null names match. The pattern and keyword
            // lists go through CollectionUtil.IsSameList.
            return
                this.Name == other.Name
                && CollectionUtil.IsSameList(this.Patterns, other.Patterns)
                && CollectionUtil.IsSameList(this.Keywords, other.Keywords);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
