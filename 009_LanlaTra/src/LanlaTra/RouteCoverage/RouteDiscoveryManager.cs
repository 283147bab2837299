/*
 * Collects route coverage records from a set of discoverers and hands each record out once for
 * reporting. Initialize creates the shared list and starts each discoverer on a thread pool work
 * item. Each discoverer then calls AddRoutes back, which drops records whose signature is already
 * stored (ignoring case), appends the rest, stamps the time and logs them. GetUnreportedRoutes
 * marks and returns the records not yet reported. One lock guards the list in AddRoutes,
 * GetUnreportedRoutes and ContainsRouteSig. Routes is null until Initialize runs, so
 * ContainsRouteSig and GetRouteCount depend on it running first.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Logger = DalteNo.Logs.Logging;

namespace LanlaTra.RouteCoverage
{
    public class RouteDiscoveryManager
    {
        /// <summary>
        /// Records are appended but never removed, and each one carries its own Reported flag.
        /// </summary>
        private List<RouteBasedCoverageDTM> Routes { get; set; }

        private readonly object mutex = new object();
        private readonly IEnumerable<IRouteDiscoverer> routeDiscoverers;
        private readonly IThreadPool threadPool;

        /**
         * Indicates whether or not we are done initializing the route discoverers.
         */
        private bool finishedInitialization = false;

        /// <summary>
        /// Stays DateTime.MinValue until a call to AddRoutes stores at least one new record, and is
        /// set in local time.
        /// </summary>
        public DateTime LastDiscoveredRouteTime { get; private set; } = DateTime.MinValue;

        public RouteDiscoveryManager(IEnumerable<IRouteDiscoverer> routeDiscoverers, IThreadPool threadPool)
        {
            // A null collection becomes empty, so Initialize queues nothing but still creates the
            // list.
            if (routeDiscoverers == null)
            {
                routeDiscoverers = new List<IRouteDiscoverer>();
            }

            this.routeDiscoverers = routeDiscoverers;
            this.threadPool = threadPool;
        }

        /**
         * call initialize on each of these routeDiscoverers, passing 'this' in order to call 'AddRoutes'
         */
        [SecurityCritical]
        public void Initialize()
        {
            // Later calls do nothing, so routes already added are not thrown away by a fresh list.
            if (!finishedInitialization)
            {
                // Created before any work item is queued, because discoverers append to it through
                // AddRoutes.
                Routes = new List<RouteBasedCoverageDTM>();
                foreach (IRouteDiscoverer routeDiscoverer in routeDiscoverers)
                {
                    // Route discovery can be slow and we don't want to hold up the startup
                    // sequence, so put the route discovery on a different thread
                    threadPool.QueueUserWorkItem(() => Init(routeDiscoverer));
                }
                finishedInitialization = true;
            }
        }

        [SecurityCritical]
        private void Init(IRouteDiscoverer routeDiscoverer)
        {
            try
            {
                // The discoverer gets AddRoutes as its callback and may call it any number of
                // times. A thrown exception is logged as a warning and not rethrown.
                routeDiscoverer.Init(AddRoutes);
            }
            catch (Exception e)
            {
                Logger.LogWarning(() => $"Coverage - Error initializing {routeDiscoverer}. Error: {e}");
            }
        }

        public void AddRoutes(IEnumerable<RouteBasedCoverageDTM> newRoutes)
        {
            lock (mutex)
            {
                // Records in the same batch are not checked against each other, because the list
                // only changes at AddRange. For example, a batch holding "GET /a" and "get /a"
                // adds both.
                var uniqueRoutes = newRoutes.Where(route => ContainsRouteMethod(route)).ToList();
                if (uniqueRoutes.Count > 0)
                {
                    Routes.AddRange(uniqueRoutes);
                    LastDiscoveredRouteTime = DateTime.Now;
                    LogRoutes(uniqueRoutes);
                }
            }
        }

        private static void LogRoutes(IEnumerable<RouteBasedCoverageDTM> newRoutes)
        {
            // Keeps only the signature, framework and observations, so the debug log holds a
            // compact JSON array.
            var routes = newRoutes.Select(route => new
                                                   {
                                                       Signature = route.Signature,
                                                       Framework = route.Framework,
                                                       Observations = route.Observations
                                                   })
                                  .ToList();

            Logger.LogDebug(() => $"Route Coverage: discovered {routes.Count} routes, {JsonUtil.SerializeObject(routes)}");
        }

        public List<RouteBasedCoverageDTM> GetUnreportedRoutes()
        {
            lock (mutex)
            {
                var result = new List<RouteBasedCoverageDTM>();
                if (Routes != null) 
                {
                    int i = 0;
                    // This guard skips the do-while body when the list is empty, so index 0 is
                    // never read from an empty list.
                    if (i < Routes.Count) do 
                    {
                        var route = Routes[i];
                        if (!route.Reported)
                        {
                            // The flag is set inside the lock, so each record is returned by at
                            // most one call. For example, three new records come back once, and
                            // the next call returns an empty list.
                            route.Reported = true;
                            result.Add(route);
                        }
                        i++;
                    } while(i < Routes.Count);
                    if(result.Count > 0)
                    {
                        Logger.LogDebug(() => $"Coverage - {nameof(RouteDiscoveryManager)}.{nameof(GetUnreportedRoutes)} - route count: {result.Count}");
                    }
                }
                // Returns an empty list, never null, when nothing is pending or Initialize has not
                // run.
                return result;
            }
        }

        public bool ContainsRouteSig(string routeSignature)
        {
            lock (mutex)
            {
                // Uses an exact, case-sensitive match, unlike the ignore-case check applied when
                // adding.
                return Routes.Any(it => it.Signature == routeSignature);
            }
        }

        public int GetRouteCount()
        {
            return Routes.Count;
        }

        private bool ContainsRouteMethod(RouteBasedCoverageDTM route)
        {
            // Called from AddRoutes while the lock is held. Returns true when no stored signature
            // matches ignoring case, meaning the record is new.
            return Routes.Any(it => it.Signature.Equals(route.Signature, StringComparison.OrdinalIgnoreCase)) == false;
        }
    }
}
