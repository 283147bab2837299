/*
 * Finds file-based routes on disk once during Init and sorts them by their Framework string. Web
 * Forms routes go straight to the route repository. ASMX routes go to the ASMX discoverer, which
 * first analyzes the assemblies already loaded. An AppDomain AssemblyLoad handler then passes it
 * each assembly loaded afterwards, and the handler stays attached until Dispose.
 */
using System;
using System.Linq;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes {
    public class WebFormsDiscoverRoutesTask : IDiscoverRoutesTask, IDisposable {
        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IWebFormsFilesRouteParser _webFormsFilesRouteParser;
        private readonly IAsmxRouteDiscoverer _asmxRouteDiscoverer;
        private bool _disposed;
        public WebFormsDiscoverRoutesTask(
            IDiscoveredRouteRepository discoveredRouteRepository,
            IWebFormsFilesRouteParser webFormsFilesRouteParser,
            IAsmxRouteDiscoverer asmxRouteDiscoverer
        ) {
            _discoveredRouteRepository = discoveredRouteRepository;
            _webFormsFilesRouteParser = webFormsFilesRouteParser;
            _asmxRouteDiscoverer = asmxRouteDiscoverer;
        }

        public void Init() {
            var webFormsRoutesOnDisk = _webFormsFilesRouteParser.FindRoutesOnDisk();
            // An empty result ends Init before either filter runs, so no load handler is attached.
            if (webFormsRoutesOnDisk.Count == 0) {
                return;
            }

            // Matching is an exact, case-sensitive string comparison, and routes with any other
            // Framework value are ignored.
            var webFormsRoutes = webFormsRoutesOnDisk.Where(d => d.Framework == "ASP.NET Web Forms").ToList();
            if (webFormsRoutes.Count > 0) {
                _discoveredRouteRepository.AddRoutes(webFormsRoutes);
            }

            var asmxRoutes = webFormsRoutesOnDisk.Where(d => d.Framework == "ASMX Web Service").ToList();
            if (asmxRoutes.Count > 0) {
                _asmxRouteDiscoverer.DiscoverForCurrentAssemblies(asmxRoutes);

                // Subscribed only after current assemblies are analyzed, so AnalyzeNewAssembly
                // sees only assemblies loaded from now on.
                AppDomain.CurrentDomain.AssemblyLoad += CurrentDomainAssemblyLoad;
            }
        }

        private void CurrentDomainAssemblyLoad(object sender, AssemblyLoadEventArgs args) {
            _asmxRouteDiscoverer.AnalyzeNewAssembly(args.LoadedAssembly);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        private void Dispose(bool disposing) {
            // Repeated Dispose calls return here; removing a handler that was never attached does
            // nothing.
            if (_disposed) {
                return;
            }

            if (disposing) {
                AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomainAssemblyLoad;
            }

            _disposed = true;
        }
    }
}
