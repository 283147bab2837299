/*
 * Declares a discoverer with the same Find(path, directories) shape as the other file-based
 * discoverers, returning DiscoveredRouteItem entries as an IEnumerable.
 */
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    using System.Collections.Generic;
    using System.ComponentModel.Design;
    using System.Data.SqlTypes;


    public interface IAsmxFileRouteDiscoverer
    {
        IEnumerable<DiscoveredRouteItem> Find(string path, IReadOnlyList<string> directories);
    }
}
