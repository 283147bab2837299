using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.Diagnostics.Interceptors
{
    /// <summary>
    /// Forwards every call to the inner repository and additionally feeds newly added routes into
    /// the assess statistics.
    /// </summary>
    public class AgentExplorerDiscoveredRouteRepositoryDecorator : IDiscoveredRouteRepository
    {
        private readonly IDiscoveredRouteRepository _inner;
        private readonly AgentExplorerStatistics _statistics;

        public DateTime LastDiscoveredRouteTime => _inner.LastDiscoveredRouteTime;

        public AgentExplorerDiscoveredRouteRepositoryDecorator(IDiscoveredRouteRepository inner, AgentExplorerStatistics statistics)
        {
            _inner = inner;
            _statistics = statistics;
        }

        /// <summary>
        /// The routes are read once into a list, so a lazy sequence is not enumerated twice.
        /// </summary>
        public void AddRoutes(IEnumerable<DiscoveredRouteItem> newRoutes)
        {
            var routes = newRoutes.ToList();
            try
            {
                _inner.AddRoutes(routes);
            }
            finally
            {
                foreach (var route in routes.Where(x => x != null))
                {
                    _statistics.Assess.RouteDiscovered(route.Signature);
                }
            }
        }

        public List<DiscoveredRouteItem> GetUnreportedRoutes()
        {
            return _inner.GetUnreportedRoutes();
        }

        public DiscoveredRouteItem GetRouteBySignature(string routeSignature, string verb = null)
        {
            return _inner.GetRouteBySignature(routeSignature, verb);
        }

        public IEnumerable<DiscoveredRouteItem> GetRoutesBySignature(string routeSignature)
        {
            return _inner.GetRoutesBySignature(routeSignature);
        }

        public int GetRouteCount(string frameworkName = null)
        {
            return _inner.GetRouteCount(frameworkName);
        }
    }
}
