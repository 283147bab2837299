using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanlaTra.RouteCoverage
{
    public class DiscoveredRouteRepository : IDiscoveredRouteRepository
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("DiscoveredRouteRepository");

        private readonly bool _logDiscoveredRoutes;
        private readonly object _routeListLock = new object();
        private List<DiscoveredRouteItem> Routes { get; } = new List<DiscoveredRouteItem>();
        public DateTime LastDiscoveredRouteTime { get; private set; } = DateTime.MinValue;

        public DiscoveredRouteRepository(IConfiguration config)
        {           
            _logDiscoveredRoutes = config.GetBoolValue("agent.dotnet.debug.log_discovered_routes");
        }

        public void AddRoutes(IEnumerable<DiscoveredRouteItem> newRoutes)
        {
            lock (_routeListLock)
            {
                // New routes are skipped when any stored route already has the same signature
                // ignoring case. Verb and URL are not considered here. Duplicates inside one
                // incoming batch are both kept, because the check only looks at the stored list.
                var addedRoutes = newRoutes.Where(nr => !Routes.Exists(r => r.Signature.Equals(nr.Signature, StringComparison.OrdinalIgnoreCase))).ToList();
                Routes.AddRange(addedRoutes);
                // This timestamp is set on every call, even when nothing new was added.
                LastDiscoveredRouteTime = DateTime.Now;
                if (addedRoutes.Count > 0)
                    LogDiscoveredRoutes(addedRoutes);
            }
        }

        private void LogDiscoveredRoutes(List<DiscoveredRouteItem> newRoutes)
        {
            // The full JSON-like dump is built only when the debug setting is on. The lambda
            // delays the string work until NLog actually writes at Debug level.
            if (_logDiscoveredRoutes)
                Logger.Debug(() =>
                {
                    var routes = new StringBuilder();
                    routes.Append("[");
                    for (int i = 0; i < newRoutes.Count; i++)
                    {
                        var route = newRoutes[i];
                        routes.Append("{\"signature\": \"" + route.Signature
                            + "\", \"verb\": \"" + route.Verb
                            + "\", \"framework\": \"" + route.Framework
                            + "\", \"url\": \"" + route.Url + "\"}");
                        // A comma is written between items only, never after the last one.
                        if (i < (newRoutes.Count - 1))
                            routes.Append(",");
                    }
                    routes.Append("]");
                    return $"Coverage - discovered {newRoutes.Count} routes: {routes}";
                });
            else
                Logger.Debug(() => $"Coverage - discovered {newRoutes.Count} new routes.");

        }

        /// <summary>
        /// Gets all routes have not been reported yet & marks them as reported.
        /// </summary>
        /// <returns>A list of routes that have not been reported</returns>
        public List<DiscoveredRouteItem> GetUnreportedRoutes()
        {
            List<DiscoveredRouteItem> rtnList;
            lock (_routeListLock)
            {
                // Routes is a readonly auto-property that is always set, so this branch is not
                // reached in practice.
                if (Routes == null)
                    return new List<DiscoveredRouteItem>();
                rtnList = new List<DiscoveredRouteItem>();
                for (var i = 0; i < Routes.Count; i++)
                {
                    var item = Routes[i];
                    if (!item.Reported)
                    {
                        // Marking happens under the lock, so each route is handed out only once
                        // across concurrent callers.
                        item.Reported = true;
                        rtnList.Add(item);
                    }
                }

                if (rtnList.Count > 0)
                    Logger.Debug(()=> $"Coverage - Route count: {rtnList.Count}");
            }
            return rtnList;
        }

        /// <summary>
        /// Return route indexed by routeSignature
        /// </summary>
        public DiscoveredRouteItem GetRouteBySignature(string routeSignature)
        {
            lock (_routeListLock)
            {
                // The match here is case-sensitive, unlike the case-insensitive duplicate check in
                // AddRoutes. The copy keeps the stored item's Reported flag from changing, and the
                // copy's Reported is false.
                var currentRoute = Routes.Find(r => r.Signature == routeSignature);
                if (currentRoute != null)
                    return new DiscoveredRouteItem(currentRoute.Signature, currentRoute.Framework, currentRoute.Verb, currentRoute.Url);
            }
            return null;
        }

        /// <summary>
        /// Query the Route Repository based on route signature.  Since we can have the same signature on multiple verbs, this
        /// method will return a list of discovered routes. 
        /// </summary>
        /// <param name="routeSignature">The route signature to query on</param>
        /// <returns>List of DiscoveredRouteItems</returns>
        public IEnumerable<DiscoveredRouteItem> GetRoutesBySignature(string routeSignature)
        {
            lock (_routeListLock)
            { 
                // The matches are copied into a new list while the lock is held.
                return this.Routes.Where(r => r.Signature == routeSignature).Select( r => new DiscoveredRouteItem(r.Signature, r.Framework, r.Verb, r.Url)).ToList();
            }
        }

        /// <summary>
        /// Check if the route signature exists
        /// </summary>
        public bool ContainsRouteSig(string routeSignature)
        {
            lock (_routeListLock)
            {
                return this.Routes.Any(r => r.Signature == routeSignature);
            }
        }

        /// <summary>
        /// Return current route count, or route count for a framework
        /// </summary>
        public int GetRouteCount(string frameworkName = null)
        {
            // A null or empty framework returns the total count, which is read without taking the
            // lock.
            if (!string.IsNullOrEmpty(frameworkName))
                lock (_routeListLock)
                {
                    return this.Routes.Count(r => r.Framework == frameworkName);
                }
            else
                return this.Routes.Count;
        }
    }
}
