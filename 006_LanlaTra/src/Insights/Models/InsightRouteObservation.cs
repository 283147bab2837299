/*
 * One observed request on a route: its HTTP verb and URL, under lowercase JSON keys.
 */
using System.Runtime.Serialization;

namespace LanlaTra.Insights.Models
{
    [DataContract]
    public class InsightRouteObservation
    {
        [DataMember(Name = "verb")]
        public string Verb { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }
    }
}
