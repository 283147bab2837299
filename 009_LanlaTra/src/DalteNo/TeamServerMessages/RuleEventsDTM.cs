using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Collection of events triggered by protect rules since last push to teamserver
    /// Events are stored as attack samples and are stored this way on TeamServer.
    /// </summary>
    [DataContract]
    public class RuleEventsDTM
    {
        [DataMember(Name = "samples")]
        public List<ProtectRuleSampleDTM> Samples { get; set; }

        [DataMember(Name = "total")]
        public int Total { get; set; }

        /// <summary>
        /// Maps a time key to an attack count; it is the serialized form of AttackTimeMap, so one
        /// must be copied into the other before sending.
        /// </summary>
        [DataMember(Name = "attackTimeMap")]
        public SerializableDictionary<long, int> AttackTimeMapDictionary { get; set; }

        /// <summary>
        /// Excluded from XML serialization and, lacking a DataMember, from the data contract, so
        /// the counts only reach the server through AttackTimeMapDictionary.
        /// </summary>
        [XmlIgnore]
        public ConcurrentDictionary<long, int> AttackTimeMap { get; set; }

        /// <summary>
        /// Carries no DataMember, so it is never written to the data contract output.
        /// </summary>
        public DateTime StartTime { get; set; }

    }
}
