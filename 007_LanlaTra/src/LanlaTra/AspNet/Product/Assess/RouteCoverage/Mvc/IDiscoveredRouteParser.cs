/*
 * Declares turning a controller selector and a list of known route patterns into a List of
 * DiscoveredRouteItem entries.
 */
using System.Collections.Generic;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc
{
    public interface IDiscoveredRouteParser
    {
        List<DiscoveredRouteItem> GetRoutes(IMvcControllerSelector controllerSelector, List<RoutePattern> knownPatterns);
    }
}
