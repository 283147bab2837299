/*
 * Pairs an HTTP verb with a URL, forming one entry in FindingRouteDTM.Observations.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding
{
    [DataContract]
    public class FindingRouteObservationDTM
    {
        [DataMember(Name = "verb")]
        public string Verb { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }
    }
}
