/*
 * Protect settings as a single snapshot: the master and bot-blocker switches, syslog settings, log
 * enhancers, IP deny and allow lists, rule definitions and bot blocks. Equals decides whether two
 * snapshots hold the same settings. It hands list comparison to CollectionUtil.IsSameList and the
 * syslog comparison to ProtectSyslog's own Equals. IdentifyChangedKeys separately reports which
 * setting keys differ between two snapshots.
 */
using DalteNo.TeamServerMessages.Protect.Syslog;
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect
{
    [DataContract]
    public class ProtectFeatures
    {
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "bot-blocker")]
        public bool BotBlocker { get; set; }

        [DataMember(Name = "syslog")]
        public ProtectSyslog ProtectSyslog { get; set; }

        [DataMember(Name = "logEnhancers")]
        public List<LogEnhancer> LogEnhancers { get; set; } = new List<LogEnhancer>();

        /// <summary>
        /// The wire names stay "ipBlacklists" and "ipWhitelists" while the properties are named
        /// IpDenylists and IpAllowlists. Renaming the DataMember names would change the message
        /// format.
        /// </summary>
        [DataMember(Name = "ipBlacklists")]
        public List<IPFilter> IpDenylists { get; set; } = new List<IPFilter>();

        [DataMember(Name = "ipWhitelists")]
        public List<IPFilter> IpAllowlists { get; set; } = new List<IPFilter>();

        /// <summary>
        /// Unlike the three lists above, RuleDefinitions and BotBlocks have no initializer and stay
        /// null until set.
        /// </summary>
        [DataMember(Name = "ruleDefinitionList")]
        public List<ProtectRuleDefinition> RuleDefinitions { get; set; }

        [DataMember(Name = "botBlockers")]
        public List<BotBlockDefinition> BotBlocks { get; set; }

        /// <summary>
        /// Fields are checked in a fixed order and the first mismatch returns false. For example,
        /// snapshots that differ only in Enabled are rejected before any list is compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // If passed parameter is the same as this object
            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            var objAsProtectFeatures = (ProtectFeatures)obj;

            if (Enabled != objAsProtectFeatures.Enabled)
            {
                return false;
            }

            if (BotBlocker != objAsProtectFeatures.BotBlocker)
            {
                return false;
            }

            if (!CollectionUtil.IsSameList(LogEnhancers, objAsProtectFeatures.LogEnhancers))
            {
                return false;
            }

            if (!CollectionUtil.IsSameList(IpDenylists, objAsProtectFeatures.IpDenylists))
            {
                return false;
            }

            if (!CollectionUtil.IsSameList(IpAllowlists, objAsProtectFeatures.IpAllowlists))
            {
                return false;
            }

            // Static object.Equals is used because ProtectSyslog may be null. Two nulls are equal
            // and one null is unequal; otherwise ProtectSyslog's own Equals decides.
            if (!Equals(ProtectSyslog, objAsProtectFeatures.ProtectSyslog))
            {
                return false;
            }

            if (!CollectionUtil.IsSameList(RuleDefinitions, objAsProtectFeatures.RuleDefinitions))
            {
                return false;
            }

            if (!CollectionUtil.IsSameList(BotBlocks, objAsProtectFeatures.BotBlocks))
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Adds to changedKeys the setting keys whose values differ in other.
        /// </summary>
        public void IdentifyChangedKeys(ProtectFeatures other, List<string> changedKeys)
        {
            // other must not be null, since its members are read with no guard. Keys are appended
            // without checking what changedKeys already holds, so two calls with the same list add
            // the same key twice. Only the two switches and the syslog settings are checked here;
            // differences in the lists add no key.
            if (Enabled != other.Enabled)
            {
                changedKeys.Add("protect.enable");
            }

            if (BotBlocker != other.BotBlocker)
            {
                changedKeys.Add("protect.rules.bot-blocker.enable");
            }

            // Syslog keys are gathered only when both snapshots have syslog settings; if either
            // side is null, no syslog key is added.
            if (ProtectSyslog != null && other.ProtectSyslog != null)
            {
                ProtectSyslog.IdentifyChangedKeys(other.ProtectSyslog, changedKeys);
            }
        }
    }
}
