/*
 * Gathers Web API route patterns from each OWIN application as it is built, and has the route
 * analyzer search loaded assemblies for routes, passing it the discovery callback. Applications
 * built before Init are queued in a backlog. Init drains that backlog, hooks assembly loading and
 * scans every assembly already loaded. After that, a newly built application triggers a full
 * rescan whenever some patterns are known. One lock guards all of this state, and each assembly
 * scan runs inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;
using EvraRel.Reflection;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Owin.Framework;
using LanlaTra.RouteCoverage;
using Microsoft.Owin;

namespace LanlaTra.Owin.RouteCoverage
{
    public class WebApiRouteDiscoverer : IRouteDiscoverer, IDisposable
    {
        private readonly IOwinRouteAnalyzer _owinRouteAnalyzer;

        private bool _canProcess;
        private bool _backlogProcessed;

        private readonly object _processingLock = new object();

        /// <summary>
        /// Build contexts that arrived before Init; since this is a set, a context queued twice is
        /// handled once.
        /// </summary>
        private readonly ISet<IApplicationBuildContext> _processingBacklog =
            new HashSet<IApplicationBuildContext>();

        /// <summary>
        /// Only grows; here it is read just for log counts and for the non-empty check that
        /// triggers a rescan.
        /// </summary>
        private readonly List<RoutePattern> _routePatterns = new List<RoutePattern>();

        private DiscoveredRouteCallback _discoveredRoutesCallback;

        public WebApiRouteDiscoverer(
            IOwinRouteAnalyzer owinRouteAnalyzer,
            IGlobalApplicationBuildContext globalApplicationBuildContext)
        {
            _owinRouteAnalyzer = owinRouteAnalyzer;
            // Subscribed in the constructor so that applications built before Init still reach the
            // backlog.
            globalApplicationBuildContext.ApplicationBuilt += (sender, args) =>
            {
                OnApplicationBuilt(args.BuildContext);
            };
        }

        public void Init(DiscoveredRouteCallback discoveredRoutesCallback)
        {
            lock (_processingLock)
            {
                Logging.LogDebug(
                    () => "WebApiRouteDiscoverer has been initialized, " +
                          $"processing backlog of {_processingBacklog.Count} applications.");
                _canProcess = true;
                _discoveredRoutesCallback = discoveredRoutesCallback;
                // Re-enters the lock this thread already holds. _canProcess is already true, so
                // each context is analyzed at once, and _backlogProcessed is still false, so no
                // per-application rescan runs; the single scan below covers them all.
                foreach (var buildContext in _processingBacklog)
                {
                    OnApplicationBuilt(buildContext);
                }
                _processingBacklog.Clear();
                // Hooked before the full scan so that assemblies loaded during or after it are
                // also analyzed.
                AppDomain.CurrentDomain.AssemblyLoad += (sender, args) =>
                {
                    InvokeRouteDiscoveryOnAssembly(args.LoadedAssembly);
                };
                InvokeRouteDiscoveryOnAllAssemblies();
                // Set last, so only applications built after Init finishes cause a rescan in
                // OnApplicationBuilt.
                _backlogProcessed = true;
            }
        }

        private void OnApplicationBuilt(IApplicationBuildContext buildContext)
        {
            Logging.LogDebug(() => "A new application was built, will process for routes.");
            lock (_processingLock)
            {
                if (!_canProcess)
                {
                    Logging.LogDebug(() =>
                        "WebApiRouteDiscoverer has not been initialized, deferring application route processing.");
                    _processingBacklog.Add(buildContext);
                    return;
                }

                var httpConfig = buildContext.GetHttpConfiguration();
                var routes = _owinRouteAnalyzer.GetRoutePatterns(httpConfig);
                if (routes != null)
                {
                    _routePatterns.AddRange(routes);
                }

                Logging.LogDebug(() =>
                    $"Coverage found a total of {_routePatterns.Count} url patterns.");

                // Example: after Init, an application yielding 3 patterns rescans every assembly;
                // if the analyzer returns null and no earlier patterns exist, nothing is scanned.
                if (_routePatterns.Any() && _backlogProcessed)
                {
                    InvokeRouteDiscoveryOnAllAssemblies();
                }
            }
        }

        private void InvokeRouteDiscoveryOnAllAssemblies()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (var idx = 0; idx < assemblies.Length; idx++)
            {
                var assembly = assemblies[idx];
                InvokeRouteDiscoveryOnAssembly(assembly);
            }
        }

        private void InvokeRouteDiscoveryOnAssembly(Assembly assembly)
        {
            Logging.LogVerbose(() =>
                $"Coverage is analyzing assembly '{assembly.FullName}' with {_routePatterns.Count} url patterns.");

            // Dynamic assemblies are skipped before the lock is taken.
            if (assembly.IsDynamic)
            {
                Logging.LogVerbose(() =>
                    $"Coverage will ignore '{assembly.FullName}', as the assembly is dynamic.");
                return;
            }

            // Serializes analyzer calls from assembly-load events with Init and application
            // builds.
            lock (_processingLock)
            {
                // try/catch in case one of these blows up
                try
                {
                    _owinRouteAnalyzer.GetRoutes(assembly, _discoveredRoutesCallback, "ASP.NET Web Api");
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so one failing assembly does not stop
                    // the loop over the others or escape the AssemblyLoad handler.
                    Logging.LogWarning(() =>
                        $"Coverage failed getting Web API routes from assembly '{assembly.FullName}'. {ex}");
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
