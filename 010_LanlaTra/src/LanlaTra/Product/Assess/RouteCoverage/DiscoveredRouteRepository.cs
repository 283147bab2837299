/*
 * Keeps one in-memory list of discovered routes that grows only through AddRoutes and is read by
 * the lookup, count and reporting methods, with reads and writes taking one shared lock. AddRoutes
 * skips routes whose signature, compared ignoring case, is already stored, then stamps the
 * discovery time and logs the batch. GetUnreportedRoutes hands out stored routes not yet flagged
 * as reported and flags them, while the signature lookups return fresh copies built from
 * signature, framework, verb and url.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public class DiscoveredRouteRepository : IDiscoveredRouteRepository
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("DiscoveredRouteRepository");
        /// <summary>
        /// Read once in the constructor; when true, each added batch is logged with every route's
        /// fields instead of just a count.
        /// </summary>
        private readonly bool _logDiscoveredRoutes;
        private readonly object _routeListLock = new object();
        private List<DiscoveredRouteItem> Routes { get; } = new List<DiscoveredRouteItem>();

        /// <summary>
        /// The last time a new route was discovered.
        /// </summary>
        public DateTime LastDiscoveredRouteTime { get; private set; } = DateTime.MinValue;

        public DiscoveredRouteRepository(IConfiguration config)
        {
            _logDiscoveredRoutes = config.GetBoolValue("agent.dotnet.debug.log_discovered_routes");
        }

        /// <summary>
        /// Adds unique routes to our internal "all routes" store for tracking.
        /// </summary>
        /// <remarks>
        /// throws <see cref="ArgumentNullException"/>
        /// </remarks>
        public void AddRoutes(IEnumerable<DiscoveredRouteItem> newRoutes)
        {
            lock (_routeListLock)
            {
                // Compares only against routes already stored, using ordinal case-insensitive
                // signatures; a null argument makes Where throw ArgumentNullException before
                // anything changes, and ToList runs while the lock is held.
                var trulyNewRoutes = newRoutes
                    .Where(nr => !Routes.Exists(r => r.Signature.Equals(nr.Signature, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                // An empty batch, or one whose routes are all already stored, leaves the list,
                // timestamp and log untouched.
                if (trulyNewRoutes.Count > 0)
                {
                    // We are ok with the time resolution / locking we have here until it becomes a problem
                    Routes.AddRange(trulyNewRoutes);
                    // Local clock time; it stays DateTime.MinValue until a batch actually adds
                    // something.
                    LastDiscoveredRouteTime = DateTime.Now;
                    LogDiscoveredRoutes(trulyNewRoutes);
                }
            }
        }

        private void LogDiscoveredRoutes(IReadOnlyList<DiscoveredRouteItem> newRoutes)
        {
            if (_logDiscoveredRoutes)
            {
                // The message builder runs only when NLog has Debug enabled for this logger, so
                // the string work is skipped otherwise.
                Logger.Debug(() => {
                    int index;
                    DiscoveredRouteItem route;
                    var sb = new System.Text.StringBuilder();

                    sb.Append("[");
                    for (index = 0; index < newRoutes.Count; index++)
                    {
                        route = newRoutes[index];
                        sb.Append("{\"signature\": \"" + route.Signature + "\", \"verb\": \"" + route.Verb + "\", \"framework\": \"" + route.Framework + "\", \"url\": \"" + route.Url + "\"}");
                        // Adds a comma only between entries, so two routes give "[{...},{...}]".
                        if (index < newRoutes.Count - 1)
                        {
                            sb.Append(",");
                        }
                    }
                    sb.Append("]");

                    return $"Coverage - Discovered {newRoutes.Count} routes: {sb}";
                });
            }
            else
            {
                Logger.Debug(() => $"Coverage - Discovered {newRoutes.Count} new routes.");
            }
        }

        /// <summary>
        /// Only returns routes that we haven't already reported to TeamServer.
        /// Returns a new list to avoid concurrency issues if a TeamServer Service thread wants to read this
        /// as we modify this.
        /// </summary>
        public List<DiscoveredRouteItem> GetUnreportedRoutes()
        {
            List<DiscoveredRouteItem> rtnList;
            lock (_routeListLock)
            {
                rtnList = new List<DiscoveredRouteItem>();

                if (Routes != null)
                {
                    for (var i = 0; i < Routes.Count; i++)
                    {
                        var route = Routes[i];
                        // Setting Reported inside the lock means a route is returned by at most
                        // one call, even with concurrent callers; the returned items are the
                        // stored objects, not copies.
                        if (!route.Reported)
                        {
                            route.Reported = true;
                            rtnList.Add(route);
                        }
                    }
                }

                if (rtnList.Count > 0)
                {
                    Logger.Debug(() => $"Coverage - Route count: {rtnList.Count}");
                }

                return rtnList;
            }
        }

        public DiscoveredRouteItem GetRouteBySignature(string routeSignature, string verb = null)
        {
            lock (_routeListLock)
            {
                // Matches when the signature equals routeSignature exactly and either side's verb
                // is empty, the verbs are equal ignoring case, or the request verb is "POST" and
                // the stored verb is a gRPC kind. For example, "POST" matches a stored "UNARY"
                // route, but "post" does not, because that last test is case-sensitive.
                var index = Routes.Find(r =>
                    r.Signature == routeSignature &&
                    (
                        (string.IsNullOrEmpty(verb) || string.IsNullOrEmpty(r.Verb)) ||
                        (string.Equals(verb, r.Verb, StringComparison.OrdinalIgnoreCase) ||
                        (r.Signature == routeSignature &&
                        (
                            (verb == "POST" && GrpcHelper.IsGrpcMethod(r.Verb))
                        )))
                ));

                // Find returns the first match in insertion order, or null when none matches,
                // which falls through to the null return.
                if (index != null)
                {
                    // Copy the route so we don't accidentally hold a reference to state that is mutable.
                    return new DiscoveredRouteItem(index.Signature, index.Framework, index.Verb, index.Url);
                }
            }

            return null;
        }

        public IEnumerable<DiscoveredRouteItem> GetRoutesBySignature(string routeSignature)
        {
            lock (_routeListLock)
            {
                // ToList runs inside the lock, so the query is not enumerated later against a
                // changing list.
                return Routes
                    .Where(r => r.Signature == routeSignature)
                    .Select(r => new DiscoveredRouteItem(r.Signature, r.Framework, r.Verb, r.Url))
                    .ToList();
            }
        }

        public int GetRouteCount(string frameworkName = null)
        {
            // A null or empty name counts all routes; otherwise framework names must match
            // exactly.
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
