using EvraRel.Reflection;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.RouteCoverage;
using System.Collections.Generic;
using System.Reflection;

namespace LanlaTra.Owin.RouteCoverage
{
    public interface IOwinRouteAnalyzer
    {
        /// <summary>
        /// Builds a list of RoutePatterns based on an OWIN assembly.
        /// </summary>
        /// <param name="httpConfigurationAccessor">An accessor for invoking the assembly.</param>
        /// <returns>Possible Route Patterns.</returns>
        List<RoutePattern> GetRoutePatterns(HttpConfigurationAccessor httpConfigurationAccessor);

        /// <summary>
        /// Parses for reflected items within an assembly based on name of the assembly.
        /// </summary>
        /// <param name="assembly">Currently loaded assembly.</param>
        /// <param name="discoveredRoutesCallback">The callback for once routes are discovered</param>
        /// <param name="frameworkName">The associated OWIN framework name</param>
        void GetRoutes(Assembly assembly,
                       DiscoveredRouteCallback discoveredRoutesCallback,
                       string frameworkName);
    }
}
