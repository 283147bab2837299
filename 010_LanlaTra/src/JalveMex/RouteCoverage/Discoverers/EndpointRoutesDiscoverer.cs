/*
 * Collects endpoint-routed routes by passing the build context's route options to the endpoint
 * route mapper. Whatever the mapper returns is stored in the route repository. The whole step runs
 * in one try block, so any failure, including an exception from the awaited mapper call, is logged
 * and swallowed.
 */
using DalteNo.Logs;
using JalveMex.Extensions;
using Microsoft.AspNetCore.Routing;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

using DiscoveredRouteItem = LanlaTra.Product.Assess.RouteCoverage.DiscoveredRouteItem;
using Microsoft.Extensions.Options;

namespace JalveMex.RouteCoverage.Discoverers
{
    public class EndpointRoutesDiscoverer : IRoutesDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(EndpointRoutesDiscoverer));

        private readonly IEndpointRouteMapper _endpointRouteMapper;
        private readonly LanlaTra.Product.Assess.RouteCoverage.IDiscoveredRouteRepository _discoveredRouteRepository;

        public int Order => 1000;

        public EndpointRoutesDiscoverer(
            IEndpointRouteMapper endpointRouteMapper,
            LanlaTra.Product.Assess.RouteCoverage.IDiscoveredRouteRepository discoveredRouteRepository)
        {
            _endpointRouteMapper = endpointRouteMapper;
            _discoveredRouteRepository = discoveredRouteRepository;
        }

        public async Task ProcessApplication(IApplicationBuildContext context, CancellationToken cancellationToken)
        {
            Logger.Debug("Discovering endpoint routes.");
            try
            {
                var options = context.GetRouteOptions();
                var discoveredRoutes = await _endpointRouteMapper.GetEndpointRoutes(options, cancellationToken);
                // An empty result skips the repository call entirely.
                if (discoveredRoutes.Count > 0)
                {
                    _discoveredRouteRepository.AddRoutes(discoveredRoutes);
                }
            }
            catch (Exception ex)
            {
                // The catch takes every Exception, so a cancellation raised through
                // cancellationToken also ends here as an error log rather than reaching the
                // caller.
                Logger.Error(ex, "Coverage - Error getting endpoint routes.");
            }

        }
    }
}
