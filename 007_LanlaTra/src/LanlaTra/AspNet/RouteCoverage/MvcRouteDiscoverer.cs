using DalteNo.Logs;
using LanlaTra.RouteCoverage;

using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.AspNet.RouteCoverage
{
    /// <summary>
    /// The MVC route discoverer provides the mechanism to parse a project (using our parsing library)
    /// for the urls associated with each route handler specified by the project.
    /// </summary>
    public class MvcRouteDiscoverer : IRouteDiscoverer, IDisposable
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("MvcRouteDiscoverer");
        private readonly IRoutePatternParser _routePatternParser;
        private readonly IDiscoveredRouteParser _routeParser;

        private List<RoutePattern> _routePatterns;
        private DiscoveredRouteCallback _discoveredRoutesCallback;

        private bool _disposed;

        /// <summary>
        /// Constructor called by IoC
        /// </summary>
        /// <param name="routePatternParser"></param>
        /// <param name="routeParser"></param>
        public MvcRouteDiscoverer(IRoutePatternParser routePatternParser, IDiscoveredRouteParser routeParser)
        {
            _routePatternParser = routePatternParser;
            _routeParser = routeParser;
        }

        /// <summary>
        /// Initializes and kicks off route discovery. 
        /// </summary>
        /// <param name="discoveredRoutesCallback">Routes, for passing to TeamServer, are returned to this callback</param>
        public void Init(DiscoveredRouteCallback discoveredRoutesCallback)
        {
            Logger.Debug(() => "Coverage - entering Init");
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            _discoveredRoutesCallback = discoveredRoutesCallback;

            // parse route patterns (from RouteTable), where a route pattern is like /{area}/{controller}/{action}/{id}
            _routePatterns = _routePatternParser.GetRoutePatterns(assemblies);

            // With no patterns, the assembly-load handler is never attached, so later-loaded
            // assemblies are not scanned either.
            if (_routePatterns == null || !_routePatterns.Any())
            {
                Logger.Debug(() => "Coverage - Init - route pattern was not found");
                return;
            }

            // parse each assembly for its routes based on those route patterns
            for (int i = 0; i < assemblies.Length; i++)
            {
                var assembly = assemblies[i];
                // One failing assembly is logged and skipped so the rest are still scanned.
                try
                {
                    var discoveredRoutes = _routeParser.GetRoutes(assembly, _routePatterns);

                    // send the discovered routes to the TS
                    _discoveredRoutesCallback.Invoke(discoveredRoutes);
                }
                catch(Exception ex)
                {
                    Logger.Warn(() => $"Coverage - {nameof(Init)} - Error getting routes from {assembly.FullName}. Error: {ex}");
                }
            }

            // The handler is attached only after the initial scan, so assemblies loaded during
            // that scan may be missed, while ones already scanned are not reported twice by this
            // handler.
            AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(CurrentDomainAssemblyLoad);
        }

        /// <summary>
        /// Called when a new assembly is loaded (e.g. via dynamic methods), looks for routes and sends them to TeamServer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void CurrentDomainAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            Logger.Debug(() => $"Coverage - CurrentDomainAssemblyLoad - assembly: {args.LoadedAssembly.FullName}");

            if (_routePatterns != null && _routePatterns.Any())
            {
                // As in Init, an exception from the parser or the callback is logged rather than
                // propagated into the assembly-load event raised by the runtime.
                try
                {
                    var discoveredRoutes = _routeParser.GetRoutes(args.LoadedAssembly, _routePatterns);
                    _discoveredRoutesCallback.Invoke(discoveredRoutes);
                }
                catch(Exception ex)
                {
                    Logger.Warn(() => $"Coverage - {nameof(CurrentDomainAssemblyLoad)} - Error getting routes from {args.LoadedAssembly.FullName}. Error: {ex}");
                }
            }
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/b1yfkh5e(v=vs.100).aspx
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/b1yfkh5e(v=vs.100).aspx
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls are no-ops after the first.
            if (_disposed) { return; }
            if (disposing)
            {
                // unhook event handlers
                AppDomain.CurrentDomain.AssemblyLoad -= new AssemblyLoadEventHandler(CurrentDomainAssemblyLoad);
            }

            _disposed = true;
        }
    }
}
