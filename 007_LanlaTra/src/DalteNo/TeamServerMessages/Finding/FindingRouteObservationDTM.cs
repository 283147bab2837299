using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding
{
    /// <summary>
    /// Observations indexed within a FindingRouteDTM.
    /// </summary>
    [DataContract]
    public class FindingRouteObservationDTM
    {
        /// <summary>
        /// Http Request Verb
        /// </summary>
        [DataMember(Name = "verb")]
        public string Verb { get; set; }

        /// <summary>
        /// Url Path relative to host domain
        /// </summary>
        [DataMember(Name = "url")]
        public string Url { get; set; }
    }
}
