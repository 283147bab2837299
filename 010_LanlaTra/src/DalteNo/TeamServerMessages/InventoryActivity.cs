/*
 * Data contracts for an application's inventory activity: lists of browsers, technologies, URLs,
 * libraries and architecture components, plus query, HTTP call and request counts and a duration.
 * The DataMember names set the serialized field names, not the property names. Each library entry
 * pairs a SHA-1 string with a count.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class InventoryActivity
    {
        [DataMember(Name = "browsers")]
        public List<string> Browsers { get; set; }
        [DataMember(Name = "technologies")]
        public List<string> Technologies { get; set; }
        [DataMember(Name = "urls")]
        public List<string> Urls { get; set; }
        [DataMember(Name = "libraries")]
        public List<ApplicationInventoryLibrary> Libraries { get; set; }
        [DataMember(Name = "architecture")]
        public List<ApplicationInventoryComponent> ArchitectureComponents { get; set; }
        [DataMember(Name = "queries")]
        public int QueryCount { get; set; }
        [DataMember(Name = "httpCalls")]
        public int HttpCallCount { get; set; }
        /// <summary>
        /// The field is serialized as "urlCount", so renaming RequestCount does not change the wire
        /// format.
        /// </summary>
        [DataMember(Name = "urlCount")]
        public int RequestCount { get; set; }
        [DataMember(Name = "activityDuration")]
        public long ActivityDurationMs { get; set; }
    }

    [DataContract]
    public class ApplicationInventoryLibrary
    {
        [DataMember(Name = "sha1")]
        public string Sha1 { get; set; }
        [DataMember(Name = "count")]
        public long Count { get; set; }
    }
}
