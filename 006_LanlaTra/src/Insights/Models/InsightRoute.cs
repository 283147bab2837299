/*
 * A route's signature and the URL and verb observations recorded for it, serialized with lowercase
 * JSON keys.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LanlaTra.Insights.Models
{
    [DataContract]
    public class InsightRoute
    {
        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        [DataMember(Name = "observations")]
        public List<InsightRouteObservation> Observations { get; set; }
    }
}
