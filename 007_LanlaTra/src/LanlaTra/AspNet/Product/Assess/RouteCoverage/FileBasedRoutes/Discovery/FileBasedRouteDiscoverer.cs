/*
 * Gathers the Web Forms routes of the running application by asking four discoverers (aspx, ashx,
 * asmx and RouteTable custom routes) about the application root and its child directories, then
 * merging what they return. The root comes from the HTTP runtime and must exist on disk, otherwise
 * an empty list is returned and no discoverer runs. When custom routes are found they replace the
 * aspx page routes that share their signature. The merged list is passed through a Web Forms
 * distinct comparer before it is returned.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.AspNet.Assess.FileAnalysis;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTraNetFramework.Framework;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    /// <summary>
    /// Discovers aspx routes defined in sub-folders of the version's root directory.
    /// </summary>
    public class FileBasedRouteDiscoverer : IFileBasedRouteDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("FileBasedRouteDiscoverer");
        private readonly IHttpRuntime _httpRuntime;
        private readonly IChildDirectoryListProvider _childDirectoryListProvider;
        private readonly IFileWrap _fileWrap;
        private readonly IAshxRouteDiscoverer _ashxRouteDiscoverer;
        private readonly IAspxRouteDiscoverer _aspxRouteDiscoverer;
        private readonly IAsmxFileRouteDiscoverer _asmxFileRouteDiscoverer;
        private readonly ICustomRouteDiscoverer _customRouteDiscoverer;

        /// <summary>
        /// Creates an instance of <see cref="FileBasedRouteDiscoverer"/>
        /// </summary>
        /// <param name="httpRuntime">An http runtime instance</param>
        /// <param name="childDirectoryListProvider">Provider for child directories</param>
        /// <param name="fileWrap">Wrapper for file I/O system statics</param>
        /// <param name="ashxRouteDiscoverer">Discoverer for ashx routes</param>
        /// <param name="aspxRouteDiscoverer">Discoverer for aspx routes</param>
        /// <param name="asmxFileRouteDiscoverer">Discoverer for asmx routes</param>
        /// <param name="customRouteDiscoverer">Discoverer for custom routes</param>
        public FileBasedRouteDiscoverer(
            IHttpRuntime httpRuntime,
            IChildDirectoryListProvider childDirectoryListProvider,
            IFileWrap fileWrap,
            IAshxRouteDiscoverer ashxRouteDiscoverer,
            IAspxRouteDiscoverer aspxRouteDiscoverer,
            IAsmxFileRouteDiscoverer asmxFileRouteDiscoverer, 
            ICustomRouteDiscoverer customRouteDiscoverer)
        {
            _httpRuntime = httpRuntime;
            _childDirectoryListProvider = childDirectoryListProvider;
            _fileWrap = fileWrap;
            _ashxRouteDiscoverer = ashxRouteDiscoverer;
            _aspxRouteDiscoverer = aspxRouteDiscoverer;
            _asmxFileRouteDiscoverer = asmxFileRouteDiscoverer;
            _customRouteDiscoverer = customRouteDiscoverer;
        }

        /// <inheritdoc />
        public List<DiscoveredRouteItem> Find()
        {
            // Falls back to an empty string when the runtime reports no application path, so the
            // existence check receives a string rather than null.
            var appRootDir = _httpRuntime.AppDomainAppPath ?? string.Empty;

            if (false == _fileWrap.DirectoryExists(appRootDir))
            {
                Logger.Error($"Application's root directory '{appRootDir}' does not exist. File based route discovery will not be performed");
                return new List<DiscoveredRouteItem>();
            }
            
            // The child directory list is fetched once and shared by the aspx, ashx and asmx
            // discoverers.
            var directories = _childDirectoryListProvider.GetChildDirectories(appRootDir);

            List<DiscoveredRouteItem> allResults;
            var discoveredAspxRouteItems = _aspxRouteDiscoverer.Find(appRootDir, directories);
            var discoveredAshxRouteItems = _ashxRouteDiscoverer.Find(appRootDir, directories);
            var discoveredAsmxRouteItems = _asmxFileRouteDiscoverer.Find(appRootDir, directories);
            // Materialised with ToList so the count check and the signature lookups in
            // ResolveCustomAndFileAspxRoutes reuse one result instead of enumerating discovery
            // again.
            var customRouteDiscoveredItems = _customRouteDiscoverer.Find(appRootDir).ToList();

            if (customRouteDiscoveredItems.Count > 0)
            {
                Logger.Debug($"Found {customRouteDiscoveredItems.Count} custom routes.");
                // ensure aspx routes without custom route definitions are added
                allResults = ResolveCustomAndFileAspxRoutes(discoveredAspxRouteItems, customRouteDiscoveredItems);
            }
            else
            {
                allResults = new List<DiscoveredRouteItem>();
                allResults.AddRange(discoveredAspxRouteItems);
            }

            // Custom and aspx routes are listed ahead of ashx and asmx routes; Distinct then drops
            // items the Web Forms comparer treats as equal.
            var resultsCombined = allResults
                .Concat(discoveredAshxRouteItems)
                .Concat(discoveredAsmxRouteItems)
                .Distinct(new WebFormsDiscoveredRouteDistinctComparer())
                .ToList();

            return resultsCombined;
        }

        /// <summary>
        /// Keeps every custom route, then adds each file-based aspx route only when no custom route
        /// carries the same signature. Example: custom route "/home" with the default page's class
        /// as signature, and file routes for that page and an about page, give two items: "/home"
        /// and the about page's file route.
        /// </summary>
        private List<DiscoveredRouteItem> ResolveCustomAndFileAspxRoutes(IEnumerable<DiscoveredRouteItem> fileBasedAspxRoutes, List<DiscoveredRouteItem> customRoutes)
        {
            var items = new List<DiscoveredRouteItem>();

            // best to always add custom routes first
            foreach (var cr in customRoutes)
            {
                items.Add(cr);
            }

            foreach (var fr in fileBasedAspxRoutes)
            {
                var hasCustomRouteForCurrentRoute = HasCustomRoute(fr.Signature, customRoutes);

                if (hasCustomRouteForCurrentRoute)
                    continue;

                items.Add(fr);
            }

            return items;
        }

        private bool HasCustomRoute(string signature, List<DiscoveredRouteItem> customRoutes)
        {
            // Signatures are compared with string equality, which is ordinal and case-sensitive,
            // so class names differing only in case count as different routes.
            return customRoutes.Any(customRoute => customRoute.Signature == signature);
        }
    }
}
