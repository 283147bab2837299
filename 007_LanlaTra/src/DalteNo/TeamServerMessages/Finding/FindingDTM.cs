/*
 * Finding payload carrying a rule id, the HTTP request, events, evidence, a hash, routes and tags,
 * each under the wire name set by DataMember. ApplicationName is kept out of the data contract and
 * reaches JSON only through Newtonsoft.Json.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding
{
    [DataContract]
    public class FindingDTM
    {
        [JsonProperty] // Newtonsoft.Json is required to de/serialize this property.
        [IgnoreDataMember]
        public string ApplicationName { get; set; }

        [DataMember(Name = "request")]
        public HttpRequestDTM Request { get; set; }

        /// <summary>
        /// Because of `required`, every object initializer must set RuleId; it has no default.
        /// </summary>
        [DataMember(Name = "ruleId")]
        public required string RuleId { get; set; }

        /// <summary>
        /// Defaults to 4 when the object is built in code, so callers that need another version
        /// must set it.
        /// </summary>
        [DataMember(Name = "version")]
        public int Version { get; set; } = 4;

        /// <summary>
        /// Nullable and left null unless set, unlike Events and Routes, which start as empty lists.
        /// </summary>
        [DataMember(Name = "properties")]
        public Dictionary<string, string>? Properties { get; set; }

        [DataMember(Name = "events")]
        public List<EventDTM>? Events { get; set; } = new List<EventDTM>();

        [DataMember(Name = "evidence")]
        public string? Evidence { get; set; }

        [DataMember(Name = "hash")]
        public long Hash { get; set; }

        [DataMember(Name = "routes")]
        public List<FindingRouteDTM> Routes { get; set; } = new List<FindingRouteDTM>();

        /// <summary>
        /// A single string rather than a list, starting empty.
        /// </summary>
        [DataMember(Name = "tags")]
        public string Tags { get; set; } = "";
    }
}
