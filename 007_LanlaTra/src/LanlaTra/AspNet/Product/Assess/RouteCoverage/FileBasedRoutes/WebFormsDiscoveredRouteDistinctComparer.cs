/*
 * Treats two discovered routes as duplicates when they have the same runtime type and equal
 * Signature strings, so LINQ Distinct can drop repeats; the hash uses only Signature, with 0 for a
 * null Signature, which stays consistent with Equals.
 */
using System.Collections.Generic;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes
{
    internal class WebFormsDiscoveredRouteDistinctComparer : IEqualityComparer<DiscoveredRouteItem>
    {
        public bool Equals(DiscoveredRouteItem x, DiscoveredRouteItem y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null)
                return false;
            if (y == null)
                return false;
            if (x.GetType() != y.GetType())
                return false;
            return x.Signature == y.Signature;
        }

        public int GetHashCode(DiscoveredRouteItem obj)
        {
            if (obj.Signature == null)
                return 0;
            return obj.Signature.GetHashCode();
        }
    }
}
