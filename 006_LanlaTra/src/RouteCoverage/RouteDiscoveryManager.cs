/*
 * Collects routes from a set of discoverers, drops any whose signature is already known, and hands
 * out each route for reporting once. Initialize creates the shared route list and queues each
 * discoverer's Init on the thread pool, with a callback that turns the discovered items into route
 * DTOs and passes them to AddRoutes. AddRoutes, GetUnreportedRoutes and ContainsRouteSig all read
 * or change the list under _routeListLock. GetUnreportedRoutes sets each route's Reported flag, so
 * later calls skip it. Initialize must run before routes are added or queried, because it creates
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo;
using DalteNo.Config;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.RouteCoverage
{
    public class RouteDiscoveryManager
    {
        private readonly IEnumerable<IRouteDiscoverer>
            _routeDiscoverers;

        private readonly IThreadPoolWrap _threadPool;

        /// <summary>
        /// Local time of the last AddRoutes call that stored at least one new route; it stays
        /// MinValue until then.
        /// </summary>
        public DateTime LastDiscoveredRouteTime { get; private set; } = DateTime.MinValue;

        private List<RouteBasedCoverageDTM> Routes { get; set; }

        private readonly object _routeListLock = new object();

        private bool _initialized;

        public RouteDiscoveryManager(IEnumerable<IRouteDiscoverer> routeDiscoverers, IThreadPoolWrap threadPool)
        {
            // A null argument becomes an empty list, so Initialize then queues no work.
            _routeDiscoverers = routeDiscoverers ?? new List<IRouteDiscoverer>();
            _threadPool = threadPool;
        }

        public void Initialize()
        {
            if (!_initialized)
            {
                // The list is created before any work is queued, so discoverer callbacks find it
                // in place.
                Routes = new List<RouteBasedCoverageDTM>();

                foreach (var analyzer in _routeDiscoverers)
                {
                    // Each discoverer runs in its own pool work item and Initialize does not wait
                    // for it, so routes arrive later through the callback.
                    _threadPool.QueueUserWorkItem(() => { InitWork(analyzer); });
                }

                _initialized = true;
            }
        }

        private void InitWork(IRouteDiscoverer analyzer)
        {
            try
            {
                // A failing discoverer is logged and skipped; the others keep running. The built
                // discoverers hand DiscoveredRouteCallbackItems, kept here as route DTOs.
                analyzer.Init(items => AddRoutes(items.Select(i => new RouteBasedCoverageDTM(i.Signature, i.Framework, i.Verb, i.Url))));
            }
            catch (Exception e)
            {
                Logging.LogWarning(() => $"Coverage - Error initializing {analyzer}. Error: {e}");
            }
        }


        public void AddRoutes(IEnumerable<RouteBasedCoverageDTM> newRoutes)
        {
            lock (_routeListLock)
            {
                // Only routes already in the list are checked. With "GET /a" stored and a batch of
                // "get /a" and "GET /b", only "GET /b" is added. Two entries with the same
                // signature in one batch are both added.
                var addRoutes = newRoutes
                    .Where(nr => !Routes.Exists(r => r.Signature.Equals(nr.Signature, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                // The timestamp and the log entry change only when something new was stored.
                if (addRoutes.Count > 0)
                {
                    Routes.AddRange(addRoutes);
                    LastDiscoveredRouteTime = DateTime.Now;
                    LogDiscoveredRoutes(addRoutes);
                }
            }
        }

        /// <summary>
        /// Log all routes that were found.
        /// </summary>
        private static void LogDiscoveredRoutes(IEnumerable<RouteBasedCoverageDTM> newRoutes)
        {
            Logging.LogDebug(() =>
            {
                var r = newRoutes
                    .Select(route => new { route.Signature, route.Framework, route.Observations })
                    .ToList();
                return $"Route Coverage: discovered {r.Count} routes, {JsonUtil.SerializeObject(r)}";
            });
        }

        /// <summary>
        /// Retrieves a list of routes where Reported = false and marks them as reported.  This is to avoid reporting a route
        /// multiple times.
        /// </summary>
        public List<RouteBasedCoverageDTM> GetUnreportedRoutes()
        {
            lock(_routeListLock)
            {
                var rtnList = new List<RouteBasedCoverageDTM>();
            
                // Before Initialize runs, Routes is null and an empty list is returned.
                if (Routes != null)
                {
                    for (var index = 0; index < Routes.Count; index++)
                    {
                        var route = Routes[index];

                        if (!route.Reported)
                        {
                            // The flag is set under the lock, so two concurrent callers never both
                            // receive the same route.
                            route.Reported = true;
                            rtnList.Add(route);
                        }
                    }

                    if (rtnList.Count > 0)
                    {
                        Logging.LogDebug(() =>
                            $"Coverage - {nameof(RouteDiscoveryManager)}.{nameof(GetUnreportedRoutes)} - route count: {rtnList.Count}");
                    }
                }

                return rtnList;
            }
        }

        /// <summary>
        /// Checks if a given route signature exists in the list of all routes discovered.
        /// </summary>
        public bool ContainsRouteSig(string routeSignature)
        {
            lock(_routeListLock)
            {
                // This comparison is exact and case-sensitive, unlike the duplicate check in
                // AddRoutes.
                return Routes.Any(r=> r.Signature == routeSignature); 
            }
        }
        
        /// <summary>
        /// Returns the number of routes discovered
        /// </summary>
        public int GetRouteCount()
        {
            // This reads the count without taking _routeListLock.
            return Routes.Count;
        }
    }
}
