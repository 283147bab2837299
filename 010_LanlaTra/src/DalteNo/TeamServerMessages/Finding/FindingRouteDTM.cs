/*
 * Describes a route on which a finding was seen: a signature, a framework name and a list of
 * verb/URL observations.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding
{
    [DataContract]
    public class FindingRouteDTM
    {
        public FindingRouteDTM(string signature, string framework)
        {
            this.Signature = signature;
            this.Framework = framework;
        }

        /// <summary>
        /// This constructor also records one observation. For example, ("sig", "fw", "GET", "/a")
        /// leaves Observations with a single entry whose Verb is GET and whose Url is /a. The
        /// two-argument form leaves the list empty.
        /// </summary>
        public FindingRouteDTM(string signature, string framework, string verb, string url)
        {
            this.Signature = signature;
            this.Framework = framework;

            // The Observations initializer runs before this constructor body, so the list already
            // exists when Add is called here.
            Observations.Add(new FindingRouteObservationDTM
            {
                Url = url,
                Verb = verb,
            });
        }

        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        /// <summary>
        /// Framework has no setter and is not serialized, so only the constructors supply it.
        /// </summary>
        [IgnoreDataMember]
        public string Framework { get; }

        [DataMember(Name = "observations")]
        public List<FindingRouteObservationDTM> Observations { get; set; } = new List<FindingRouteObservationDTM>();
    }
}
