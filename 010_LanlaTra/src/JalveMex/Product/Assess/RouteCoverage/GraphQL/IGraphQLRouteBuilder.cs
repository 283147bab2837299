using System.Collections.Generic;
using LanlaTra.Product.Assess.RouteCoverage;

namespace JalveMex.Product.Assess.RouteCoverage.GraphQL
{
    /// <summary>
    /// Convert IGraphQLMiddlewareInfo instances into DiscoveredRouteItem instances. 
    /// </summary>
    public interface IGraphQLRouteBuilder
    {
        /// <summary>
        /// Produces route items from middleware info, where Schema on an entry may be null.
        /// </summary>
        IEnumerable<DiscoveredRouteItem> BuildRoutes(IEnumerable<IGraphQLMiddlewareInfo> middlewareInfoList);
    }
}
