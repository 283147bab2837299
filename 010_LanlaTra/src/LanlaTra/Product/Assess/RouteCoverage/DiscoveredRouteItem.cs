using System.Diagnostics;
using System.Runtime.Serialization;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Encapsulation of parameters used to submit a route back to TeamServer.
    /// </summary>
    [DebuggerDisplay("{Verb} {Url}")]
    public class DiscoveredRouteItem
    {
        /// <summary>
        /// Developer-defined queryable signature for why this route was processed.
        /// </summary>
        public string Signature { get; }

	    /// <summary>
	    /// HTTP response verb (eg. GET/POST).
	    /// </summary>
        public string Verb { get; }

	    /// <summary>
	    /// HTTP web path (eg. /login).
	    /// </summary>
        public string Url { get; }

        /// <summary>
        /// Metadata assocaited with the framework or source of that detected this route. Not seralized.
        /// </summary>
        [IgnoreDataMember]
        public string Framework { get; set; }

        /// <summary>
        /// Internal tracking whether this route has been reported to TeamServer. Not seralized.
        /// </summary>
        [IgnoreDataMember]
        public bool Reported { get; set; }

        /// <summary>
        /// Verb and Url stay null for this constructor, and Equals compares them as null.
        /// </summary>
        public DiscoveredRouteItem(string signature, string framework)
        {
            Signature = signature;
            Framework = framework;
        }

        public DiscoveredRouteItem(string signature, string framework, string verb, string url)
        {
            this.Signature = signature;
            this.Framework = framework;
			this.Verb = verb;
			this.Url = url;
        }

        /// <summary>
        /// Two items are equal only when all four strings match, ordinal and case sensitive.
        /// Reported does not count. GetHashCode is not overridden, so hash-based collections keep
        /// two equal items apart.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as DiscoveredRouteItem;
            return other != null &&
			       this.Signature == other.Signature &&
			       this.Framework == other.Framework &&
			       this.Verb == other.Verb &&
			       this.Url == other.Url;
        }
    }
}
