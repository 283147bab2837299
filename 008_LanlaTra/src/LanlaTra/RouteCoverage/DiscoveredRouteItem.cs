/*
 * Holds one discovered route: its signature, framework, verb and url, with Framework and a
 * Reported flag left out of data-contract serialization. Two items are equal only when all four
 * strings match.
 */
using System.Diagnostics;
using System.Runtime.Serialization;

namespace LanlaTra.RouteCoverage
{
    [DebuggerDisplay("{Verb} {Url}")]
    public class DiscoveredRouteItem
    {
        public string Signature { get; }
        public string Verb { get; }
        public string Url { get; }

        [IgnoreDataMember]
        public string Framework { get; set; }
        [IgnoreDataMember]
        public bool Reported { get; set; }  // For agent use only: If route has be reported as discovered

        /// <summary>
        /// Leaves Verb and Url null, so Equals matches this item only with items whose Verb and Url
        /// are also null.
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

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is DiscoveredRouteItem))
                return false;

            DiscoveredRouteItem rt = (DiscoveredRouteItem)obj;
            // Plain == compares strings by value and case-sensitively, so "GET" and "get" differ.
            if (Signature == rt.Signature && Framework == rt.Framework && Verb == rt.Verb && Url == rt.Url)
                return true;
            return false;
        }
    }

}
