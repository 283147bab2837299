/*
 * Record of one discovered route, identified by Signature. Verb and Url are fixed at construction.
 * Framework and Reported are the only settable members, and both are marked to be left out of
 * data-contract serialization.
 */
using System.Diagnostics;
using System.Runtime.Serialization;

namespace LanlaTra.RouteCoverage
{
    /// <summary>
    /// The debugger shows the route as its verb followed by its URL.
    /// </summary>
    [DebuggerDisplay("{Verb} {Url}")]
    public class DiscoveredRouteItem
    {
        public string Signature { get; }
        public string Verb { get; }
        public string Url { get; }

        [IgnoreDataMember]
        public string Framework { get; set; }

        [IgnoreDataMember]
        public bool Reported { get; set; }  // Used by the repository to filter out unsent for reporting

        /// <summary>
        /// This overload leaves Verb and Url null.
        /// </summary>
        public DiscoveredRouteItem(string signature, string framework)
        {
            Signature = signature;
            Framework = framework;
        }

        public DiscoveredRouteItem(string signature, string framework, string verb, string url)
        {
            Signature = signature;
            Framework = framework;
            Verb = verb;
            Url = url;
        }
    }
}
