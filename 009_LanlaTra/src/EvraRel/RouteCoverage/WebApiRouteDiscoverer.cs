/*
 * Discovers ASP.NET Web API routes in the loaded assemblies and reports them through a callback.
 * Init fetches route patterns from every currently loaded assembly once, scans each of those
 * assemblies for routes using them, and then subscribes to AssemblyLoad so that assemblies loaded
 * later are scanned with the same patterns and callback. If no patterns are found, Init returns
 * before scanning or subscribing, and Dispose removes the subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Details;
using NLog;
using LanlaTra.RouteCoverage;

namespace EvraRel.RouteCoverage
{
    public class WebApiRouteDiscoverer : IRouteDiscoverer, IDisposable
    {
        private const string FrameworkName = "ASP.NET Web Api";

        /// <summary>
        /// Set by Init and reused for every assembly loaded afterwards; null or empty means nothing
        /// is scanned.
        /// </summary>
        private List<RoutePattern> routePatterns;
        private Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback;
        /// <summary>
        /// Static and created lazily on first use, so one generator is shared by all instances.
        /// </summary>
        private static LogMessageGenerator entered;
        private bool disposedValue;
        private static LogMessageGenerator notFound;

        public void Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.LogDebug(
                entered ??
                (entered = new(
                    () => "Coverage - entering WebApiRouteDiscoverer.Init")));

            this.discoveredRoutesCallback = discoveredRoutesCallback;

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            routePatterns = RouteAnalyzerUtils.GetRoutePatterns(assemblies);
            if (routePatterns == null || !routePatterns.Any())
            {
                Logging.LogDebug(
                    notFound ??
                    (notFound = new(
                        () => "Coverage - WebApiRouteDiscoverer.Init - route pattern was not found")));

                return;
            }

            foreach (var loadedAssembly in assemblies)
            {
                try
                {
                    // Each assembly is scanned inside its own try, so a failing assembly is logged
                    // and the rest are still scanned.
                    RouteAnalyzerUtils.GetRoutes(loadedAssembly, discoveredRoutesCallback, FrameworkName, routePatterns);
                }
                catch (Exception e)
                {
                    Logging.LogWarning(
                        new LogMessageGenerator(
                            () => $"Coverage - {nameof(WebApiRouteDiscoverer)}.{nameof(Init)} - Error getting Web API routes "+
                            $"from {loadedAssembly.FullName}. Error: {e}"));
                }
            }

            // Subscribed last, so assemblies loaded from here on go to the handler below; the
            // early return above leaves no subscription.
            AppDomain.CurrentDomain.AssemblyLoad += CurrentDomainAssemblyLoad;
        }

        private void CurrentDomainAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            LogMessageGenerator getAssemblyMessage = () => "Coverage - WebApiRouteDiscoverer.CurrentDomainAssemblyLoad - assembly: " + args.LoadedAssembly.FullName;
            Logging.LogVerbose(getAssemblyMessage);

            // As in Init, a failure here is logged rather than surfacing inside the runtime's
            // assembly load event.
            if (routePatterns != null && routePatterns.Any())
            {
                try
                {
                    RouteAnalyzerUtils.GetRoutes(args.LoadedAssembly, discoveredRoutesCallback, FrameworkName, routePatterns);
                }
                catch (Exception e)
                {
                    Logging.LogWarning(
                        new LogMessageGenerator(
                            () => $"Coverage - {nameof(WebApiRouteDiscoverer)}.{nameof(CurrentDomainAssemblyLoad)} - Error getting Web API routes "+
                            $"from {args.LoadedAssembly.FullName}. Error: {e}"));
                }
            }
        }

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls return here, so the handler is removed at most once.
            if (disposedValue)
            {
                return;
            }
            if (disposing)
            {
                // Only the Dispose path unsubscribes; until then the static AppDomain event keeps
                // this instance and its callback reachable.
                AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomainAssemblyLoad;
            }

            disposedValue = true;
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
