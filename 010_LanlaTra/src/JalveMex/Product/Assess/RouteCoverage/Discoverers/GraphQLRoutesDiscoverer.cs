/*
 * Adds GraphQL routes to the shared discovered-route repository. The middleware info provider
 * looks for known GraphQL middleware in the application build context, the route builder turns
 * what it finds into route items, and the repository stores them. All of the work runs
 * synchronously, so the returned task is already complete.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Framework;
using JalveMex.Product.Assess.RouteCoverage.GraphQL;
using NLog;
using System.Threading;
using System.Threading.Tasks;

namespace JalveMex.Product.Assess.RouteCoverage.Discoverers
{
    public class GraphQLRoutesDiscoverer : IRoutesDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(GraphQLRoutesDiscoverer));

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IGraphQLMiddlewareInfoProvider _graphQLMiddlewareInfoProvider;
        private readonly IGraphQLRouteBuilder _graphQLRouteBuilder;

        public int Order => 0;

        public GraphQLRoutesDiscoverer(
            IDiscoveredRouteRepository discoveredRouteRepository,
            IGraphQLMiddlewareInfoProvider graphQLMiddlewareInfoProvider,
            IGraphQLRouteBuilder graphQLRouteBuilder)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _graphQLMiddlewareInfoProvider = graphQLMiddlewareInfoProvider;
            _graphQLRouteBuilder = graphQLRouteBuilder;
        }

        public Task ProcessApplication(IApplicationBuildContext context, CancellationToken cancellationToken)
        {
            Logger.Debug($"Discovering GraphQL routes.");

            var graphqlMiddlewares = _graphQLMiddlewareInfoProvider.GetGraphQLInfo(context);
            // A null result and an empty array both mean no GraphQL middleware was found, so the
            // builder and repository are not called at all.
            if (graphqlMiddlewares == null || graphqlMiddlewares.Length == 0)
            {
                Logger.Debug($"Did not find any known GraphQL middleware.");
                return Task.CompletedTask;
            }

            var discoveredRoutes = _graphQLRouteBuilder.BuildRoutes(graphqlMiddlewares);
            _discoveredRouteRepository.AddRoutes(discoveredRoutes);

            return Task.CompletedTask;
        }
    }
}
