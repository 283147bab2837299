/*
 * Marks a route as filtered out only when the process runs under Azure Functions and the route's
 * URL begins with "/admin/", compared ignoring case; the location argument plays no part in the
 * decision.
 */
using System;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// Example: under Azure Functions, "/Admin/host/status" matches because case is ignored, while
    /// "/api/admin/x" does not because the prefix must start the URL.
    /// </summary>
    public class AzureFunctionsAdminRouteFilter : IRouteFilter
    {
        #region Fields

        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

        #endregion Fields

        #region Constructors

        public AzureFunctionsAdminRouteFilter(IAzureFunctionsEnvironment azureFunctionsEnvironment)
        {
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Ignore any admin routes that are present in azure functions. These are not main application code.
        /// </summary>
        public bool MatchesFilter(string location, string url) =>
            _azureFunctionsEnvironment.IsAzureFunctions &
            url.StartsWith("/admin/", StringComparison.OrdinalIgnoreCase);

        #endregion Methods
    }
}
