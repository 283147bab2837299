/*
 * Declares a Find(path, directories) discoverer returning DiscoveredRouteItem entries, matching
 * the other file-based discoverers.
 */
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    using System.Collections.Generic;
    using System.ComponentModel.Design;

    public interface IAspxRouteDiscoverer
    {
        IEnumerable<DiscoveredRouteItem> Find(string path, IReadOnlyList<string> directories);
    }
}
