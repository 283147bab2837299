/*
 * Keeps an in-memory list of discovered routes, with every list read and write except the
 * unfiltered count done under one lock. AddRoutes stores only routes whose signature is new,
 * updates LastDiscoveredRouteTime and logs the additions. GetUnreportedRoutes hands out each
 * stored route once by setting its Reported flag. Lookups by signature compare case-sensitively,
 * unlike the case-insensitive duplicate check in AddRoutes.
 */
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
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DiscoveredRouteRepository));
        private readonly bool _logDiscoveredRoutes;
        private readonly object _routeListLock = new object();
        private List<DiscoveredRouteItem> Routes { get; } = new List<DiscoveredRouteItem>();
        public DateTime LastDiscoveredRouteTime { get; private set; } = DateTime.MinValue;

        public DiscoveredRouteRepository(IConfiguration config)
        {
            // Read once here; changing the setting later has no effect on an existing repository.
            _logDiscoveredRoutes = config.GetBoolValue("agent.dotnet.debug.log_discovered_routes");
        }

        public void AddRoutes(IEnumerable<DiscoveredRouteItem> newRoutes)
        {
            lock (_routeListLock)
            {
                // Filter out dups (by signature which includes the verb), and add the rest!
                var uniqueRoutes = newRoutes
                    .Where(nr => (!Routes.Exists(r => r.Signature.Equals(nr.Signature, StringComparison.OrdinalIgnoreCase))))
                    .ToList();

                if (uniqueRoutes.Count > 0)
                {
                    Routes.AddRange(uniqueRoutes);
                    // Local time, and it only changes when at least one new route was stored.
                    LastDiscoveredRouteTime = DateTime.Now;
                    LogDiscoveredRoutes(uniqueRoutes);
                }
            }
        }

        private void LogDiscoveredRoutes(List<DiscoveredRouteItem> newRoutes)
        {
            // Since this is a little expensive to create (with all the StringBuilder ops), only create it when configured
            if (_logDiscoveredRoutes)
            {
                // NLog only calls the lambda when debug logging is enabled, so the string building
                // below costs nothing otherwise.
                Logger.Debug(() => {
                    var json = new StringBuilder();
                    json.Append("[");
                    for (int i = 0; i < newRoutes.Count; i++)
                    {
                        var thisRoute = newRoutes[i];
                        json.Append("{\"signature\": \"" + thisRoute.Signature + "\", \"verb\": \"" + thisRoute.Verb 
                            + "\", \"framework\": \"" + thisRoute.Framework + "\", \"url\": \"" + thisRoute.Url + "\"}");
                        // A comma goes between entries only. For example, two routes give
                        // [{...},{...}].
                        if (i < newRoutes.Count - 1)
                        {
                            json.Append(",");
                        }
                    }
                    json.Append("]");
                    return $"Coverage - discovered {newRoutes.Count} routes: {json}";
                });
            }
            else
            {
                Logger.Debug(() => { return $"Coverage - discovered {newRoutes.Count} new routes."; });
            }
        }

        public List<DiscoveredRouteItem> GetUnreportedRoutes()
        {
            lock (_routeListLock)
            {
                var rtnList = new List<DiscoveredRouteItem>();

                if (Routes != null)
                {
                    // Mark and load only unsent routes (to prevent report duplication)
                    for (int i = 0; i < Routes.Count; i++)
                    {
                        var route = Routes[i];
                        if (!route.Reported)
                        {
                            // The flag is set under the lock, and nothing here clears it. Each
                            // route is returned by at most one call, and a later call returns only
                            // routes added since.
                            route.Reported = true;
                            rtnList.Add(route);
                        }
                    }
                    if (rtnList.Count > 0)
                    {
                        Logger.Debug(() => { return $"Coverage - Route count: {rtnList.Count}"; });
                    }
                }
                return rtnList;
            }
        }

        public DiscoveredRouteItem GetRouteBySignature(string routeSignature)
        {
            lock (_routeListLock)
            {
                var route = Routes.Find(r => r.Signature == routeSignature);
                if (route != null)
                {
                    // Returns a copy so callers cannot change the stored item's Framework or
                    // Reported flag; the copy's Reported is false.
                    return new DiscoveredRouteItem(route.Signature, route.Framework, route.Verb, route.Url);
                }
            }
            return null;
        }

        public bool ContainsRouteSig(string routeSignature)
        {
            lock (_routeListLock)
            {
                // Exact, case-sensitive match, unlike the duplicate check in AddRoutes.
                return Routes.Any(r => r.Signature == routeSignature);
            }
        }
        public int GetRouteCount(string frameworkName = null)
        {
            // A null or empty framework name counts all routes.
            if (!string.IsNullOrEmpty(frameworkName))
            {
                lock (_routeListLock)
                {
                    return Routes.Count(r => r.Framework == frameworkName);
                }
            }

            return Routes.Count;
        }
    }
}
