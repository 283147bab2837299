/*
 * Gathers the WebForms routes found on disk. Routes from the file-based discoverer are used first,
 * and only when that list is empty is it filled with precompiled page routes, after removing
 * duplicates by type and Signature. Any exception from either discoverer or from the merge is
 * logged as a warning and yields an empty list, so callers always get a list.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery;
using LanlaTra.Product.Assess.RouteCoverage;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes
{
    public class WebFormsFilesRouteParser : IWebFormsFilesRouteParser
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(WebFormsFilesRouteParser));

        private readonly IFileBasedRouteDiscoverer _fileBasedRouteDiscoverer;
        private readonly IPrecompiledPageRouteDiscoverer _precompiledPageRouteDiscoverer;

        /// <summary>
        /// The constructor takes the concrete FileBasedRouteDiscoverer but stores it through its
        /// interface.
        /// </summary>
        public WebFormsFilesRouteParser(FileBasedRouteDiscoverer fileBasedRouteDiscoverer, IPrecompiledPageRouteDiscoverer precompiledPageRouteDiscoverer)
        {
            _fileBasedRouteDiscoverer = fileBasedRouteDiscoverer;
            _precompiledPageRouteDiscoverer = precompiledPageRouteDiscoverer;
        }

        public List<DiscoveredRouteItem> FindRoutesOnDisk()
        {
            try
            {
                var discoveredRoutes = _fileBasedRouteDiscoverer.Find();

                // apparently modifying enumerators is ok, we are catching any exceptions during the modification
                if (discoveredRoutes.Count < 1)
                {
                    // Distinct applies only to the precompiled routes, and the list from the
                    // file-based discoverer is extended in place and returned.
                    discoveredRoutes.AddRange(_precompiledPageRouteDiscoverer.Find().Distinct(new WebFormsDiscoveredRouteDistinctComparer()));
                }

                return discoveredRoutes;
            }
            catch (System.Exception e)
            {
                Logger.Warn(e, "Coverage - Skipping discovered route due to unexpected error.");
                return new List<DiscoveredRouteItem>();
            }
        }
        
    }
}
