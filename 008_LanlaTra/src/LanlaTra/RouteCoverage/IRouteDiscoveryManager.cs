using System.Collections.Generic;

namespace LanlaTra.RouteCoverage
{
    public interface IRouteDiscoveryManager
    {
        /// <summary>
        /// Performs any work necessary to start discovering routes for each applicable application runtime.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Checks if the member has seen the given route signature
        /// </summary>
        /// <param name="observedRoute">string representing route: ex {VERB} {PATH}</param>
        /// <returns>False if this route is new!</returns>
        bool ContainsRouteSig(string observedRoute);

        List<DiscoveredRouteCallbackItem> GetUnreportedRoutes();
    }
}
