using System.Diagnostics;
using System.Runtime.Serialization;

namespace LanlaTra.Product.Assess.RouteCoverage
{
	/// <summary>
	/// Represents a unique route in an application. This will be used to
	/// build the list of discovered routes for route coverage.
	/// </summary>
	[DebuggerDisplay("{Verb} {Url}")]
	public class DiscoveredRouteItem
	{
		public string Signature { get; }

		public string Verb { get; }

		public string Url { get; }

		/// <summary>
		/// Framework and Reported are excluded from serialization, yet Framework still takes part
		/// in Equals.
		/// </summary>
		[IgnoreDataMember]
		public string Framework { get; set; }

		[IgnoreDataMember]
		public bool Reported { get; set; }

		/// <summary>
		/// Verb and Url stay null here, so this item equals only others also built without them.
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

		/// <summary>
		/// Equality covers Framework but not Reported, so flipping Reported never changes which
		/// items match.
		/// </summary>
		public override bool Equals(object obj)
		{
			return obj is DiscoveredRouteItem route &&
			       Signature == route.Signature &&
			       Framework == route.Framework &&
			       Verb == route.Verb &&
			       Url == route.Url;
		}
	}
}
