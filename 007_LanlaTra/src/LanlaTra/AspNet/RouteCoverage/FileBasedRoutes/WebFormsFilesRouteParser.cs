/*
 * Builds the list of routes found on disk. File-based discovery runs first, and the
 * precompiled-page discoverer is consulted only when that finds nothing. Any exception from either
 * step is logged as a warning and turned into an empty list, so callers never see the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using DalteNo.Logs;
using LanlaTra.AspNet.RouteCoverage.FileBasedRoutes.Discovery;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.RouteCoverage.FileBasedRoutes
{
    public class WebFormsFilesRouteParser : IWebFormsFilesRouteParser
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(WebFormsFilesRouteParser));

        private readonly IFileBasedRouteDiscoverer _fileBasedRouteDiscoverer;
        private readonly IPrecompiledPageRouteDiscoverer _precompiledPageRouteDiscoverer;

        public WebFormsFilesRouteParser(FileBasedRouteDiscoverer fileBasedRouteDiscoverer, IPrecompiledPageRouteDiscoverer precompiledPageRouteDiscoverer)
        {
            _fileBasedRouteDiscoverer = fileBasedRouteDiscoverer;
            _precompiledPageRouteDiscoverer = precompiledPageRouteDiscoverer;
        }

        public List<DiscoveredRouteItem> FindRoutesOnDisk()
        {
            try
            {
                var discoveredRouteItems = _fileBasedRouteDiscoverer.Find();
                // The precompiled results are appended to the list returned by Find. For example,
                // 3 file-based routes skip this step entirely. With 0, the precompiled items are
                // added, and those sharing a Signature with an earlier item are dropped by
                // Distinct.
                if (discoveredRouteItems.Count < 1)
                    discoveredRouteItems.AddRange(_precompiledPageRouteDiscoverer.Find().Distinct(new WebFormsDiscoveredRouteDistinctComparer()));

                return discoveredRouteItems;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Coverage - Skipping discovered route due to unexpected error.");
                // Routes found before the exception are discarded.
                return new List<DiscoveredRouteItem>();
            }
        }
    }
}
