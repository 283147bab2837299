/*
 * Adds GraphQL routes by asking the middleware info provider which GraphQL middleware the build
 * context holds. That info goes to the route builder, and the builder's output is added to the
 * route repository in one call. Nothing here catches exceptions, so failures in the provider, the
 * builder or the repository reach the caller.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.RouteCoverage.GraphQL;
using NLog;
using System.Threading;
using System.Threading.Tasks;

namespace JalveMex.RouteCoverage.Discoverers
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
            Logger.Debug("Discovering GraphQL routes.");

            var graphQLInfo = _graphQLMiddlewareInfoProvider.GetGraphQLInfo(context);
            // Null and an empty array are treated alike: only a debug message is logged and the
            // repository is left untouched.
            if (graphQLInfo is null || graphQLInfo.Length == 0)
            {
                Logger.Debug("Did not find any known GraphQL middleware.");
                return Task.CompletedTask;
            }

            var discoveredRoutes = _graphQLRouteBuilder.BuildRoutes(graphQLInfo);

            // All built routes are added in a single batch. Which routes come from the info array
            // is decided by the builder.
            _discoveredRouteRepository.AddRoutes(discoveredRoutes);

            return Task.CompletedTask;
        }
    }
}
