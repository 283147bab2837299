/*
 * Asynchronously discovers endpoint routes from the supplied routing options and returns them as a
 * list of discovered route items. The token allows the discovery to be cancelled.
 */
using LanlaTra.Product.Assess.RouteCoverage;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public interface IEndpointRouteMapper
    {
        Task<List<DiscoveredRouteItem>> GetEndpointRoutes(IEnumerable<IOptions<RouteOptions>> routeOptions, CancellationToken cancellationToken);
    }
}
