using System.Collections.Generic;

namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Abstracts all methods associated with the Microsoft.AspNetCore.Routing.Patterns.RoutePattern class.
    /// </summary>
    public interface IMvcRoutePatternMatcher
    {
        /// <summary>
        /// Indicates if the given URL value and the given IMvcNetCoreConventionalRouteMatcher both belong to the same instance of IRoute.
        /// </summary>
        /// <param name="url">A URL value that needs to be matched to a route object.</param>
        /// <param name="routeValues">Route values obtained from an IMvcNetCoreConventionalRouteMatcher.TryMatch call.</param>
        /// <param name="matcher">A instance of IMvcNetCoreConventionalRouteMatcher that is associated with an IRoute object.</param>
        /// <returns>A boolean indicating if the given url and the given IMvcNetCoreConventionalRouteMatcher both belong to the same IRoute instance.</returns>
        bool IsMatch(string url, IDictionary<string, string> routeValues, IMvcNetCoreConventionalRouteMatcher matcher);
    }
}
