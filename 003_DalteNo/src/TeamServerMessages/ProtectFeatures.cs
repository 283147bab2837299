using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Only members marked DataMember are serialized, under the names given; renaming a property
    /// keeps the wire format, while changing a Name does not.
    /// </summary>
    [DataContract]
    public class ProtectFeatures
    {
        /// <summary>
        /// Only the three lists are created here; ProtectSyslog, RuleDefinitions and BotBlocks stay
        /// null until assigned or deserialized.
        /// </summary>
        public ProtectFeatures()
        {
            this.LogEnhancers = new List<LogEnhancer>();
            this.IpBlacklists = new List<IPFilter>();
            this.IpWhitelists = new List<IPFilter>();
        }

        /// <summary>
        /// Whether protection is globally on or off.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Whether the BotBlocker is enabled or not. This flag is obsolete and will be removed.
        /// The notion of BotBlocker enabled or disabled is superseded by the notion of list BotBlock
        /// Rules that each have their own disabled flag.
        /// </summary>
        [DataMember(Name = "bot-blocker")]
        public bool BotBlocker { get; set; }

        /// <summary>
        /// The list of log enhancers to use.
        /// </summary>
        [DataMember(Name = "logEnhancers")]
        public List<LogEnhancer> LogEnhancers { get; set; }

        /// <summary>
        /// The IP blacklists to use.
        /// </summary>
        [DataMember(Name = "ipBlacklists")]
        public List<IPFilter> IpBlacklists { get; set; }

        /// <summary>
        /// The IP whitelists to use.
        /// </summary>
        [DataMember(Name = "ipWhitelists")]
        public List<IPFilter> IpWhitelists { get; set; }

        /// <summary>
        /// The syslog configuration object.
        /// </summary>
        [DataMember(Name = "syslog")]
        public ProtectSyslog ProtectSyslog { get; set; }

        /// <summary>
        /// The list of security rule definitions.
        /// </summary>
        [DataMember(Name = "ruleDefinitionList")]
        public List<ProtectRuleDefinition> RuleDefinitions { get; set; }

        /// <summary>
        /// The list of BotBlock rules.
        /// </summary>
        [DataMember(Name = "botBlockers")]
        public List<BotBlockDefinition> BotBlocks { get; set; }

        /// <summary>
        /// Custom equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            ProtectFeatures other = (ProtectFeatures)obj;

            // object.Equals treats two null syslog objects as equal and a single null as
            // different, and only then calls ProtectSyslog.Equals.
            bool result =
                this.Enabled == other.Enabled &&
                this.BotBlocker == other.BotBlocker &&
                DalteNo.Utilities.CollectionUtil.IsSameList(this.LogEnhancers, other.LogEnhancers) &&
                DalteNo.Utilities.CollectionUtil.IsSameList(this.IpBlacklists, other.IpBlacklists) &&
                DalteNo.Utilities.CollectionUtil.IsSameList(this.IpWhitelists, other.IpWhitelists) &&
                object.Equals(this.ProtectSyslog, other.ProtectSyslog) &&
                DalteNo.Utilities.CollectionUtil.IsSameList(this.RuleDefinitions, other.RuleDefinitions) &&
                DalteNo.Utilities.CollectionUtil.IsSameList(this.BotBlocks, other.BotBlocks);

            return result;
        }

        /// <summary>
        /// Keep code analysis happy.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Identify which keys changed from one to the other.
        /// </summary>
        internal void IdentifyChangedKeys(ProtectFeatures other, List<string> changedKeys)
        {
            // other must not be null; keys are appended to the caller's list, which is not cleared
            // first.
            if(this.Enabled != other.Enabled)
            {
                changedKeys.Add("protect.enable");
            }
            if (this.BotBlocker != other.BotBlocker)
            {
                changedKeys.Add("protect.rules.bot-blocker.enable");
            }
            // Syslog keys are reported only when both sides have a syslog object; if either is
            // null, no syslog key is added even though Equals sees the two as different.
            if(this.ProtectSyslog != null && other.ProtectSyslog != null)
            {
                this.ProtectSyslog.IdentifyChangedKeys(other.ProtectSyslog, changedKeys);
            }
        }

    }
}
