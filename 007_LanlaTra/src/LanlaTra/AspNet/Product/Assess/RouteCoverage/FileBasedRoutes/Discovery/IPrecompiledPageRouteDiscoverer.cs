using System.Collections.Generic;
using System.Web.UI;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    /// <summary>
    /// Finds routes for precompiled WebForms pages, skipping excluded page types and recording each
    /// route only once.
    /// </summary>
    public interface IPrecompiledPageRouteDiscoverer
    {
        /// <summary>
        /// This iterates through all references webform pages (but not RestartWeb or others excluded like master pages)
        ///
        /// This pipes the components through the IComparisonTracker to ensure that unique entries were tracked
        /// </summary>
        List<DiscoveredRouteItem> Find();
    }
}
