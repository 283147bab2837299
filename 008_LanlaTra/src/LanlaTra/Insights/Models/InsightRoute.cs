/*
 * Data-contract models for a finding's routes. Each route keeps its signature and a list of
 * observations, and each observation is a verb and URL pair.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LanlaTra.Insights.Models {
    [DataContract]
    public class InsightRoute  {
        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        [DataMember(Name = "observations")]
        public List<InsightRouteObservation> Observations { get; set; }
    }

    [DataContract]
    public class InsightRouteObservation {
        [DataMember(Name = "verb")]
        public string Verb { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

    }
}
