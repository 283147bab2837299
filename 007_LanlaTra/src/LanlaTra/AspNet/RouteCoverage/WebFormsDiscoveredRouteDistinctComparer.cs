/*
 * Compares discovered routes only by runtime type and Signature, so routes sharing a signature
 * count as duplicates even when their other values differ.
 */
using LanlaTra.RouteCoverage;

using System.Collections.Generic;

namespace LanlaTra.AspNet.RouteCoverage
{
    internal class WebFormsDiscoveredRouteDistinctComparer : IEqualityComparer<DiscoveredRouteItem>
    {
        public bool Equals(DiscoveredRouteItem x, DiscoveredRouteItem y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (ReferenceEquals(x, null))
            {
                return false;
            }

            if (ReferenceEquals(y, null))
            {
                return false;
            }

            // A subclass instance never equals a base DiscoveredRouteItem, even with the same
            // signature.
            if (x.GetType() != y.GetType())
            {
                return false;
            }

            return x.Signature == y.Signature;
        }

        public int GetHashCode(DiscoveredRouteItem obj)
        {
            // Null signatures hash to 0, consistent with Equals treating two null signatures as
            // equal.
            if (obj.Signature == null)
            {
                return 0;
            }

            return obj.Signature.GetHashCode();
        }
    }
}
