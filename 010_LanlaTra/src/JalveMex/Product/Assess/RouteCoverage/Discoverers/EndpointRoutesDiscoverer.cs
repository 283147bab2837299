/*
 * Gets endpoint routes for the application from the route mapper, using the context's route
 * options, and adds them to the shared route repository. Any exception, including a cancellation
 * raised through the token, is logged and swallowed, so this discoverer never fails the caller's
 * pipeline.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Framework;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalveMex.Product.Assess.RouteCoverage.Discoverers
{
    public class EndpointRoutesDiscoverer : IRoutesDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("EndpointRoutesDiscoverer");
        private readonly IEndpointRouteMapper _endpointRouteMapper;
        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;

        /// <summary>
        /// Order 1000 ensures this runs after other route discovery assuming supported versions of AspNetCore.
        /// </summary>
        public int Order => 1000;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="endpointRouteMapper">A <see cref="IEndpointRouteMapper"/>.</param>
        /// <param name="discoveredRouteRepository">A <see cref="IDiscoveredRouteRepository"/>.</param>
        public EndpointRoutesDiscoverer(IEndpointRouteMapper endpointRouteMapper, IDiscoveredRouteRepository discoveredRouteRepository)
        {
            _endpointRouteMapper = endpointRouteMapper;
            _discoveredRouteRepository = discoveredRouteRepository;
        }

        /// <inheritdoc />
        public async Task ProcessApplication(IApplicationBuildContext context, CancellationToken cancellationToken)
        {
            Logger.Debug("Discovering endpoint routes.");

            // The catch covers GetRouteOptions as well as the mapper call. An error in either is
            // logged at Error level, no routes are added, and the task completes normally.
            try
            {
                var routeOptions = context.GetRouteOptions();

                var endpointRoutes = await _endpointRouteMapper.GetEndpointRoutes(routeOptions, cancellationToken);
                // An empty result skips the repository call entirely.
                if (endpointRoutes.Count > 0)
                {
                    _discoveredRouteRepository.AddRoutes(endpointRoutes);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Coverage - Error getting endpoint routes.");
            }
        }
    }
}
