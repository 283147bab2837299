/*
 * Describes one finding for serialization: the rule id, request, events, routes, tags, evidence
 * and hash. ApplicationName is excluded from data-contract serialization by IgnoreDataMember,
 * while JsonProperty opts it in for Json.NET.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace DalteNo.TeamServerMessages.Finding
{
    [DataContract]
    public class FindingDTM
    {
        [JsonProperty]
        [IgnoreDataMember]
        public string ApplicationName { get; set; }

        [DataMember(Name = "request")]
        public HttpRequestDTM Request { get; set; }

        [DataMember(Name = "events")]
        public List<EventDTM> Events { get; set; } = new List<EventDTM>();

        [DataMember(Name = "routes")]
        public List<FindingRouteDTM> Routes { get; set; } = new List<FindingRouteDTM>();

        /// <summary>
        /// The required modifier makes any object initializer set RuleId, or the code will not
        /// compile.
        /// </summary>
        [DataMember(Name = "ruleId")]
        public required string RuleId { get; set; }

        [DataMember(Name = "properties")]
        public Dictionary<string, string> Properties { get; set; }

        [DataMember(Name = "tags")]
        public string Tags { get; set; } = "";

        /// <summary>
        /// Version is 4 unless a caller assigns another value.
        /// </summary>
        [DataMember(Name = "version")]
        public int Version { get; set; } = 4;

        [DataMember(Name = "evidence")]
        public string Evidence { get; set; }

        [DataMember(Name = "hash")]
        public long Hash { get; set; }
    }
}
