using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Serialization;

#if NETCOREAPP3_0 || NETSTANDARD2_0
using System.Runtime.Serialization;
using Newtonsoft.Json;
#endif

namespace DalteNo.TeamServerMessages.ApplicationActivity
{
    /// <summary>
    /// Top level object for sending Security information on a per attacker basis
    /// </summary>

    [DataContract]
    public class AttackerActivity
    {
        /// <summary>
        /// The IP address of the attacker
        /// </summary>
        [DataMember(Name = "source")]
        public required AttackerSource Source { get; set; }
        
        /// <summary>
        /// Tracks activity by rule with dictionary to support serialization
        /// </summary>
        [DataMember(Name = "protectionRules")]
        public required Dictionary<string, ProtectionRuleActivity> ActivityByRuleDictionary { get; set; }
        
        /// <summary>
        /// Tracks activity by rule for internal performance purposes
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public required ConcurrentDictionary<string, ProtectionRuleActivity> ActivityByRule { get; init; }
    }

    /// <summary>
    /// Represents an attacker source, either identified by IP if available, or XForwardedFor if available
    /// </summary>
    [DataContract]
    public class AttackerSource
    {
        /// <summary>
        /// IP address of the attacker
        /// </summary>
        [DataMember(Name = "ip")]
        public string IP { get; set; }

        /// <summary>
        /// XForwardedFor of the attacker
        /// </summary>
        [DataMember(Name = "xForwardedFor")]
        public string XForwardedFor { get; set; }

        protected bool Equals(AttackerSource other)
        {
            return IP == other.IP && XForwardedFor == other.XForwardedFor;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((AttackerSource)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((IP != null ? IP.GetHashCode() : 0) * 397) ^ (XForwardedFor != null ? XForwardedFor.GetHashCode() : 0);
            }
        }
    }
    /// <summary>
    /// Top level object for sending Protection Activity to TeamServer
    /// </summary>
    [DataContract]
    public class ProtectActivity
    {
        /// <summary>
        /// List of activity on a per attacker basis
        /// </summary>
        [DataMember(Name = "attackers")]
        public List<AttackerActivity> Attackers { get; set; }
        
        /// <summary>
        /// The time the message is sent to TeamServer
        /// </summary>
        [DataMember(Name = "sent")]
        public DateTime Sent { get; set; }
    }
}
