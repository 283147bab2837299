/*
 * Reduced finding for insight output: rule id, tags, events and routes. Each is serialized under
 * its DataMember key name rather than its property name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LanlaTra.Insights.Models
{
    [DataContract]
    public class InsightFinding
    {
        [DataMember(Name = "events")]
        public List<InsightEvent> Events { get; set; }

        [DataMember(Name = "ruleId")]
        public string RuleId { get; set; }

        [DataMember(Name = "routes")]
        public List<InsightRoute> Routes { get; set; }

        [DataMember(Name = "tags")]
        public string Tags { get; set; }
    }
}
