using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public interface IDiscoveredRouteRepository
    {
        void AddRoutes(IEnumerable<DiscoveredRouteItem> newRoutes);
        List<DiscoveredRouteItem> GetUnreportedRoutes();
        DiscoveredRouteItem GetRouteBySignature(string routeSignature, string verb = null);
        IEnumerable<DiscoveredRouteItem> GetRoutesBySignature(string routeSignature);
        int GetRouteCount(string frameworkName = null);
        DateTime LastDiscoveredRouteTime { get; }
    }
}
