using DalteNo.Utilities;
using JalveMex.RouteCoverage.AzureFunctions;
using Microsoft.AspNetCore.Http;
using System;

namespace JalveMex.RouteCoverage
{
    /// <summary>
    /// Responsible for determining what type of RouteObservationSignature to create and how to create it.
    /// </summary>
    public class RouteObservationSignatureFactory : IRouteObservationSignatureFactory
    {
        // Added for detection of an AzureFunctions environment
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

        /// <summary>
        /// Instantiates a new instance of RouteObservationSignatureFactory.
        /// This constructor signature is expected by the CLR.
        /// </summary>
        public RouteObservationSignatureFactory(IAzureFunctionsEnvironment azureFunctionsEnvironment)
            => _azureFunctionsEnvironment = azureFunctionsEnvironment;

        /// <summary>
        /// Creates a new instance of IRouteObservationSignature.
        /// </summary>
        public IRouteObservationSignature Create(string url, string location)
        {
            // Check for the AzureFunctions MSFT framework, which does not use the same middleware patterns as standard ASP.net/net core.
            // example: url=api/Alpine/JS/BowerPowered/index, location=Microsoft.Azure.WebJobs.Extensions.Http.WebJobsRouteBuilder
            if (_azureFunctionsEnvironment.IsAzureFunctions &&
                string.Equals(location, "Microsoft.Azure.WebJobs.Extensions.Http.WebJobsRouteBuilder", StringComparison.OrdinalIgnoreCase))
            {
                // Azure Functions is using the same triggering URL for callbacks to many distinct route signatures.  We need to defer
                // calculating páth params and query params until we're sure we have a distinct path signature.
                // We'll let AzureFunctionsRouteObservationSignature handle this special case.
                return new AzureFunctionsRouteObservationSignature(url);
            }

            // Any location other than the WebJobs route builder, and every location outside an
            // Azure Functions host, takes this path, so the location comparison above applies only
            // when both checks hold. The match on the builder name ignores case, so a differently
            // cased location still gets the Azure Functions signature.
            return new MiddlewareRouteObservationSignature(url, location);
        }
    }
}
