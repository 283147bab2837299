using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.CommonConfig;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Activity request body 
    /// </summary>
    [DataContract]
    public class AppActivityRequestJson
    {
        /// <summary>
        /// Contains the detailed information of protect events that have occurred since lastUpdate time.
        /// </summary>
        [DataMember(Name = "defend")]
        public ProtectActivity Protect { get; set; }

        /// <summary>
        /// Inventory activity is sent alongside the protect activity in the same payload.
        /// </summary>
        [DataMember(Name = "inventory")]
        public InventoryActivity Inventory { get; set; }

        /// <summary>
        /// Number of milliseconds since last activity payload was sent to TeamServer or 0 on agent start.
        /// </summary>
        [DataMember(Name = "lastUpdate")]
        public long MillisecondsSinceLastUpdate { get; set; } 
    }

    /// <summary>
    /// Enclosing object for a heartbeat attacker payload
    /// </summary>
    [DataContract]
    public class ProtectActivity
    {
        /// <summary>
        /// List of attackers
        /// </summary>
        [DataMember(Name = "attackers")]
        public List<AttackerActivity> Attackers { get; set; }

        /// <summary>
        /// Time this payload was sent
        /// </summary>
        [DataMember(Name = "sent")]
        public DateTime Sent { get; set; }
    }

    [DataContract]
    public class AttackerActivity
    {
        [DataMember(Name = "source")]
        public AttackerSource Source { get; set; }

        /// <summary>
        /// This is the form that is serialized; the concurrent dictionary below is skipped by both
        /// the XML and JSON serializers.
        /// </summary>
        [DataMember(Name = "protectionRules")]
        public SerializableDictionary<string, ProtectionRuleActivity> ActivityByRuleDictionary { get; set; }

        /// <summary>
        /// List of attacks made by Source.Source
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public IConcurrentDictionary<string, ProtectionRuleActivity> ActivityByRule { get; set; }
    }
}
