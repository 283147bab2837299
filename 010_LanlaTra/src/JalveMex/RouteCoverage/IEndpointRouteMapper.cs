/*
 * Contract for asynchronously collecting discovered route items from the given route options, with
 * support for cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Product.Assess.RouteCoverage;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace JalveMex.RouteCoverage
{
    public interface IEndpointRouteMapper
    {
        Task<List<DiscoveredRouteItem>> GetEndpointRoutes(IEnumerable<IOptions<RouteOptions>> routeOptions,
            CancellationToken cancellationToken);
    }
}
