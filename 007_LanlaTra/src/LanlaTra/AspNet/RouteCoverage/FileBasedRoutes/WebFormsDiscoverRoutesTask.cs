/*
 * Collects the routes found on disk and routes them by their Framework string. "ASP.NET Web Forms"
 * items go straight into the repository. "ASMX Web Service" items go to the ASMX discoverer, which
 * checks the assemblies already loaded and then, through the AppDomain AssemblyLoad event, each
 * assembly loaded afterwards. Items with any other Framework value are ignored. Dispose removes
 * the event handler.
 */
namespace LanlaTra.AspNet.RouteCoverage.FileBasedRoutes
{
    using System;
    using System.Linq;
    using Product.Assess.RouteCoverage;
    using Discovery;

    public class WebFormsDiscoverRoutesTask : IDiscoverRoutesTask, IDisposable
    {
        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IWebFormsFilesRouteParser _webFormsFilesRouteParser;
        private readonly IAsmxRouteDiscoverer _asmxRouteDiscoverer;
        private bool _disposed;

        public WebFormsDiscoverRoutesTask(
            IDiscoveredRouteRepository discoveredRouteRepository, 
            IWebFormsFilesRouteParser webFormsFilesRouteParser,
            IAsmxRouteDiscoverer asmxRouteDiscoverer)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _webFormsFilesRouteParser = webFormsFilesRouteParser;
            _asmxRouteDiscoverer = asmxRouteDiscoverer;
        }

        public void Init()
        {
            var discoveredRouteItems = _webFormsFilesRouteParser.FindRoutesOnDisk();
            // With nothing found, Init returns before any filtering or event subscription, so
            // Dispose has nothing to undo.
            if (discoveredRouteItems.Count <= 0)
                return;

            // get the route objects that were discovered from WebForms
            var apiRouteItemsWebForms = discoveredRouteItems.Where(d => d.Framework == "ASP.NET Web Forms").ToList();
            if (apiRouteItemsWebForms.Count > 0)
            {
                _discoveredRouteRepository.AddRoutes(apiRouteItemsWebForms);
            }

            // get the route objects that were discovered from ASMX
            var apiRouteItemsAsmxWebService = discoveredRouteItems.Where(d => d.Framework == "ASMX Web Service").ToList();
            if (apiRouteItemsAsmxWebService.Count > 0)
            {
                // Assemblies already loaded are analysed now, because the AssemblyLoad event only
                // reports loads that happen after subscription.
                _asmxRouteDiscoverer.DiscoverForCurrentAssemblies(apiRouteItemsAsmxWebService);
                // The handler is attached only when ASMX routes exist.
                AppDomain.CurrentDomain.AssemblyLoad += CurrentDomainAssemblyLoad;
            }
        }

        private void CurrentDomainAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            _asmxRouteDiscoverer.AnalyzeNewAssembly(args.LoadedAssembly);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // A second Dispose call returns here, so the handler is removed at most once.
            if (_disposed)
                return;

            if (disposing)
            {
                AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomainAssemblyLoad;
            }

            _disposed = true;
        }
    }
}
