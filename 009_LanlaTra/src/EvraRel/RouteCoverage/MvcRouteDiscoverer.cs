/*
 * Discovers ASP.NET MVC routes in the current AppDomain's assemblies and reports them through a
 * callback. Init stores the callback and builds route patterns from every loaded assembly. If any
 * patterns are found, it scans each assembly with them and then subscribes to AssemblyLoad, so
 * assemblies loaded later are scanned with the same patterns and callback. Dispose removes that
 * subscription, and nothing is scanned until Init has run.
 */
namespace EvraRel.RouteCoverage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DalteNo.TeamServerMessages.Details;
    using DalteNo.Logs;
    using LanlaTra.RouteCoverage;

    public class MvcRouteDiscoverer : IRouteDiscoverer, IDisposable
    {
        #region Constructor and fields
        /// <summary>
        /// Stays null until Init runs; the load handler checks it, so a null or empty list means
        /// nothing is scanned.
        /// </summary>
        private List<RoutePattern> routePatterns;
        private Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback;
        private bool disposed = false;
        #endregion

        #region Public methods

        /// <summary>
        /// The callback may be called once per scanned assembly, during Init and again from later
        /// assembly loads, possibly on whichever thread triggers the load.
        /// </summary>
        public void Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.LogDebug(() => $"Coverage - entering {nameof(MvcRouteDiscoverer)}.{nameof(Init)}");
            this.discoveredRoutesCallback = discoveredRoutesCallback;

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            routePatterns = RouteAnalyzerUtils.GetRoutePatterns(assemblies);
            // Returning here skips both the initial scan and the AssemblyLoad subscription, so
            // assemblies loaded later are never scanned either.
            if (routePatterns == null || !routePatterns.Any())
            {
                Logging.LogDebug(() => $"Coverage - {nameof(MvcRouteDiscoverer)}.{nameof(Init)} - route pattern was not found");
                return;
            }

            for (int i = 0; i < assemblies.Length; i++)
            {
                var assembly = assemblies[i]; // avoid closure limits
                // A failure in one assembly is logged as a warning and the loop continues with the
                // next one.
                try
                {
                    // The platform label and pattern list passed here match those in the load
                    // handler, so routes found early and late are reported alike.
                    RouteAnalyzerUtils.GetRoutes(assembly, discoveredRoutesCallback, "ASP.NET MVC", routePatterns);
                }
                catch (Exception e)
                {
                    Logging.LogWarning(() =>
                        $"Coverage - {nameof(MvcRouteDiscoverer)}.{nameof(Init)} - Error getting routes from {assembly.FullName}. Error: {e}");
                }
            }

            // The handler is attached only once patterns exist, and stays attached until Dispose
            // removes it.
            AppDomain.CurrentDomain.AssemblyLoad += CurrentDomainAssemblyLoad;
        }

        #endregion

        #region private methods
        
        private void CurrentDomainAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            Logging.LogDebug(() => $"Coverage - {nameof(MvcRouteDiscoverer)}.{nameof(CurrentDomainAssemblyLoad)} - assembly: {args.LoadedAssembly.FullName}");
            if (routePatterns != null
                && routePatterns.Any())
            {
                // As in the initial scan, an exception here is logged rather than propagated out
                // of the AssemblyLoad handler.
                try
                {
                    RouteAnalyzerUtils.GetRoutes(args.LoadedAssembly, discoveredRoutesCallback, "ASP.NET MVC", routePatterns);
                }
                catch (Exception e)
                {
                    Logging.LogWarning(() =>
                        $"Coverage - {nameof(MvcRouteDiscoverer)}.{nameof(CurrentDomainAssemblyLoad)} - Error getting routes from {args.LoadedAssembly.FullName}. Error: {e}");
                }
            }
        }
        #endregion

        #region dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls no-ops.
            if (disposed)
                return;

            if (disposing)
            {
                // Detaching drops the AppDomain's reference to this instance and stops scans of
                // newly loaded assemblies.
                AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomainAssemblyLoad;
            }

            disposed = true;
        }
        #endregion
    }
}
