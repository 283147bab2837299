using System;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// Marks routes whose registering location is inside the WebJobs host, apart from user HTTP
    /// routes.
    /// </summary>
    public class AzureFunctionsInternalRouteFilter : IRouteFilter
    {
        #region Fields

        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

        #endregion Fields

        #region Constructors

        public AzureFunctionsInternalRouteFilter(IAzureFunctionsEnvironment azureFunctionsEnvironment)
        {
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Ignore func routes with a specifically handled location for azure functions as well as any of the "internal"
        /// routes that get defined by azure functions.
        /// 
        /// "/runtime/webhooks/status"
        /// "/runtime/webhooks/eventgrid"
        /// </summary>
        public bool MatchesFilter(string location, string url) =>
            _azureFunctionsEnvironment.IsAzureFunctions &&
            !string.Equals(location,
                           "Microsoft.Azure.WebJobs.Extensions.Http.WebJobsRouteBuilder",
                           StringComparison.OrdinalIgnoreCase) &&
            location.StartsWith("Microsoft.Azure.WebJobs", StringComparison.OrdinalIgnoreCase);

        #endregion Methods
    }
}
