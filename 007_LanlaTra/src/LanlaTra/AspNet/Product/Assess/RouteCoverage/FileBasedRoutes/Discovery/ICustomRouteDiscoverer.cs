using System.Collections.Generic;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    /// <summary>
    /// Route source that an SCA provider feeds once the application has been instrumented.
    /// </summary>
    public interface ICustomRouteDiscoverer
    {
        /// <summary>
        /// This is used by custom or standard SCA providers (such as minnow or other).
        ///
        /// The main flow is that there is a factory, after instrumenting the application, starts off the SCA
        /// action, which calls back to the analysis pipeline to process the results.
        ///
        /// </summary>
        IEnumerable<DiscoveredRouteItem> Find(string path);
    }
}
