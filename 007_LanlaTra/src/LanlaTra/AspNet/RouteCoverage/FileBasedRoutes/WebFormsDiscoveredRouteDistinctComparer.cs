/*
 * Treats two discovered routes as equal when they have the same runtime type and equal Signature
 * strings, ignoring every other field. It is used to remove duplicate precompiled-page routes.
 */
namespace LanlaTra.AspNet.RouteCoverage.FileBasedRoutes
{
    using System.Collections.Generic;
    using Product.Assess.RouteCoverage;

    internal class WebFormsDiscoveredRouteDistinctComparer : IEqualityComparer<DiscoveredRouteItem>
    {
        public bool Equals(DiscoveredRouteItem x, DiscoveredRouteItem y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null)) return false;
            if (ReferenceEquals(y, null)) return false;
            if (x.GetType() != y.GetType()) return false;

            // only need signature to compare discovered routes
            return string.Equals(x.Signature, y.Signature);
        }

        public int GetHashCode(DiscoveredRouteItem obj)
        {
            // A null Signature hashes to 0, which agrees with Equals, since two null signatures
            // compare as equal.
            return obj.Signature != null ? obj.Signature.GetHashCode() : 0;
        }
    }
}
