using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// Determines whether or not a route should be filtered.
    /// </summary>
    public class AzureServiceBusGrpcEndpointRouteFilter : IRouteFilter
    {
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

        /// <summary>
        /// The filter only matches while the environment reports Azure Functions; everywhere else
        /// every route passes.
        /// </summary>
        public AzureServiceBusGrpcEndpointRouteFilter(IAzureFunctionsEnvironment azureFunctionsEnvironment)
        {
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
        }

        /// <inheritdoc />
        public bool MatchesFilter(string location, string url)
        {
            // This is a grpc endpoint that we can ignore for route coverage

            var isInAzureFunctions = !_azureFunctionsEnvironment.IsAzureFunctions
                ? false
                : url.Contains("AzureFunctionsRpcMessages")
                ? true
                : url == "/{unimplementedService}/{unimplementedMethod}";

            // True for any URL that contains "AzureFunctionsRpcMessages" or is exactly the
            // unimplemented-service catch-all template, so these routes are kept out of route
            // coverage.
            return isInAzureFunctions;
        }
    }
}
