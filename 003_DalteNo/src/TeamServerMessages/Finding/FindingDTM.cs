/*
 * A reported finding: a rule id, tags, evidence, the request, its events, route coverage,
 * properties and a hash. It is serialized by data-contract name and protobuf tags 1 to 10.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.TeamServerMessages.Details;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Finding
{
    [ProtoContract]
    [DataContract]
    public class FindingDTM
    {
        public FindingDTM()
        {
            Evidence = "";
            Tags = "";
            Events = new List<Event.EventDTM>();
            Routes = new List<RouteBasedCoverageDTM>();
        }

        /// <summary>
        /// Unlike the empty constructor, this one leaves Evidence null. Properties and Request stay
        /// null in both constructors.
        /// </summary>
        public FindingDTM(string ruleId, string tags)
        {
            Events = new List<Event.EventDTM>();
            Routes = new List<RouteBasedCoverageDTM>();
            RuleId = ruleId;
            Tags = tags;
        }

        /// <summary>
        /// The initializer runs before either constructor body, so every new finding starts with
        /// Version 4.
        /// </summary>
        [DataMember(Name = "version")]
        [ProtoMember(1)]
        public int Version { get; set; } = 4;

        /// <summary>
        /// Excluded from data-contract output but still carried in protobuf under tag 2.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(2)]
        public string ApplicationName { get; set; }

        [DataMember(Name = "events")]
        [ProtoMember(3)]
        public List<Event.EventDTM> Events { get; set; }

        [DataMember(Name = "request")]
        [ProtoMember(4)]
        public HttpRequestDTM Request { get; set; }

        [DataMember(Name = "ruleId")]
        [ProtoMember(5)]
        public string RuleId { get; set; }

        [DataMember(Name = "properties")]
        [ProtoMember(6)]
        public Dictionary<string, string> Properties { get; set; }

        [DataMember(Name = "evidence")]
        [ProtoMember(7)]
        public string Evidence { get; set; }

        [DataMember(Name = "routes")]
        [ProtoMember(8)]
        public List<RouteBasedCoverageDTM> Routes { get; set; }

        [DataMember(Name = "tags")]
        [ProtoMember(9)]
        public string Tags { get; set; }

        [DataMember(Name = "hash")]
        [ProtoMember(10)]
        public long Hash { get; set; }
    }
}
