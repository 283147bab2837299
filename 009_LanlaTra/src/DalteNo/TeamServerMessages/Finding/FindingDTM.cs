using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.TeamServerMessages.Details;

using ProtoBuf;

namespace DalteNo.TeamServerMessages.Finding
{
    /// <summary>
    /// Serialized as both JSON and protobuf. Field numbers 1 to 10 must stay stable, and the JSON
    /// names must match what the server expects.
    /// </summary>
    [DataContract, ProtoContract]
    public class FindingDTM
    {
        ///
        /// Information about the application.
        ///
        [DataMember(Name = "version"), ProtoMember(1)] public int Version { get; set; } = 4;
        /// <summary>
        /// The application name travels only in protobuf; the JSON form leaves it out.
        /// </summary>
        [IgnoreDataMember, ProtoMember(2)] public string ApplicationName { get; set; }

        ///
        /// Events
        ///
        [DataMember(Name = "events"), ProtoMember(3)] public List<EventDTM> Events { get; set; }

        ///
        /// The HTTP request that identified this issue
        ///
        [DataMember(Name = "request"), ProtoMember(4)] public HttpRequestDTM Request { get; set; }

        ///
        /// Rule information
        [DataMember(Name = "ruleId"), ProtoMember(5)] public string RuleId { get; set; }
        [DataMember(Name = "properties"), ProtoMember(6)] public Dictionary<string, string> Properties { get; set; }

        ///
        /// The inputs that triggered this validation
        ///
        [DataMember(Name = "evidence"), ProtoMember(7)] public string Evidence { get; set; }

        [DataMember(Name = "routes"), ProtoMember(8)] public List<RouteBasedCoverageDTM> Routes { get; set; }

        /// <summary>
        /// A string of category tags, used to enrich the data sent to TeamServer
        ///  on whether a security finding should be destined for a tag in the UI, such as "SQLi".
        ///  Tags sent by the application are appended with an underscore "_".
        /// </summary>
        [DataMember(Name = "tags"), ProtoMember(9)] public string Tags { get; set; }

        /// <summary>
        /// The hash is a 64-bit value set by the caller; nothing in this class computes it.
        /// </summary>
        [DataMember(Name = "hash"), ProtoMember(10)] public long Hash { get; set; }

        /// <summary>
        /// A finding built this way starts with empty evidence, empty tags, and empty events and
        /// routes lists, so none of them is null.
        /// </summary>
        public FindingDTM() { Initialize(); }

        /// <summary>
        /// This overload does not set Evidence, so it stays null until assigned. The ruleId and
        /// tags values are stored exactly as given, null included.
        /// </summary>
        public FindingDTM(String ruleId, string tags)
        {
            Events = new List<EventDTM>();
            Routes = new List<RouteBasedCoverageDTM>();

            RuleId = ruleId;
            Tags = tags;
        }

        private void Initialize()
        {
            Evidence = "";
            Tags = "";

            // Initialize so that they exist if not manually manipulates
            Events = new List<EventDTM>();
            Routes = new List<RouteBasedCoverageDTM>();
        }
    }
}
