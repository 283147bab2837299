using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding
{
    /// <summary>
    /// A route on which a finding was observed.
    /// </summary>
    [DataContract]
    public class FindingRouteDTM
    {
        /// <summary>
        /// Framework has no setter and is ignored by the contract, so it is never serialized and
        /// deserialized routes lose it.
        /// </summary>
        [IgnoreDataMember]
        public string Framework { get; }

        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        /// <summary>
        /// The list is created on construction so that Add works at once.
        /// </summary>
        [DataMember(Name = "observations")]
        public List<FindingRouteObservationDTM> Observations { get; set; } = new List<FindingRouteObservationDTM>();

        /// <summary>
        /// Create a new Finding Route
        /// </summary>
        /// <param name="signature">Route Signature as defined in methodology schema, ie GET/Controller.Action </param>
        /// <param name="framework">Web Framework where the route is found</param>
        public FindingRouteDTM(string signature, string framework)
        {
            Signature = signature;
            Framework = framework;
        }

        /// <summary>
        /// Create a new Finding Route with a single observation
        /// </summary>
        /// <param name="signature">Route Signature as defined in methodology schema, ie GET/Controller.Action </param>
        /// <param name="framework">Web Framework where the route is found</param>
        /// <param name="verb">Verb used to invoked</param>
        /// <param name="url">Relative path to route</param>
        public FindingRouteDTM(string signature, string framework, string verb, string url)
        {
            Signature = signature;
            Framework = framework;
            // Exactly one observation is added, with the verb and url given, even when they are
            // null.
            Observations.Add(new FindingRouteObservationDTM() { Url = url, Verb = verb });
        }
    }
}
