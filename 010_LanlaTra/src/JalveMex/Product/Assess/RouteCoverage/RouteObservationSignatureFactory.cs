/*
 * Chooses how an observed route is signed: an Azure Functions signature when running under Azure
 * Functions and the location equals the WebJobs route builder name, ignoring case, and otherwise a
 * middleware signature carrying both url and location.
 */
using System;
using DalteNo.Utilities;
using JalveMex.Product.Assess.RouteCoverage.AzureFunctions;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public class RouteObservationSignatureFactory : IRouteObservationSignatureFactory
    {
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

        public RouteObservationSignatureFactory(IAzureFunctionsEnvironment azureFunctionsEnvironment)
        {
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
        }

        public IRouteObservationSignature Create(string? url, string? location)
        {
            if (_azureFunctionsEnvironment.IsAzureFunctions &&
                string.Equals(location, "Microsoft.Azure.WebJobs.Extensions.Http.WebJobsRouteBuilder", StringComparison.OrdinalIgnoreCase))
            {
                // The location is not passed on here, since it only names the WebJobs builder.
                return new AzureFunctionsRouteObservationSignature(url);
            }

            return new MiddlewareRouteObservationSignature(url, location);
        }
    }
}
