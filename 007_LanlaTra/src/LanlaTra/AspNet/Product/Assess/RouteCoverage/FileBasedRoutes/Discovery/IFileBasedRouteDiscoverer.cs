/*
 * Declares a parameterless Find that returns a mutable List of DiscoveredRouteItem entries.
 */
using System.Collections.Generic;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    public interface IFileBasedRouteDiscoverer
    {
        List<DiscoveredRouteItem> Find();
    }
}
