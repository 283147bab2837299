/*
 * Declares a parameterless lookup that returns routes as a List of DiscoveredRouteItem entries.
 */
using System.Collections.Generic;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes
{
    public interface IWebFormsFilesRouteParser
    {
        List<DiscoveredRouteItem> FindRoutesOnDisk();
    }
}
