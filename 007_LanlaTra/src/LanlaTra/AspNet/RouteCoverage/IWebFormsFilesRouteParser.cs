using System.Collections.Generic;
using LanlaTra.RouteCoverage;


namespace LanlaTra.AspNet.RouteCoverage
{
    /// <summary>
    /// Discovers routes for web page applications from the files under an application's root path.
    /// </summary>
    public interface IWebFormsFilesRouteParser
    {
        /// <summary>
        /// Find all webform files and convert them to routes
        /// </summary>
        /// <param name="rootPath">root path of a webform application</param>
        List<DiscoveredRouteItem> FindRoutesOnDisk(string rootPath);
    }
}
