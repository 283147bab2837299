/*
 * Data-contract model for a finding in insight output: rule id, tags string, mapped events and
 * routes, under camel-case names.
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
