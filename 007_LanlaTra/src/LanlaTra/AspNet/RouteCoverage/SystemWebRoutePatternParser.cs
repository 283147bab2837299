/*
 * Collects the application's named System.Web routes and turns each into a RoutePattern holding
 * its URL template, defaults and constraints. GetRoutePatterns finds the RouteCollection type in a
 * supplied System.Web assembly, reads its non-public _namedMap field from the global
 * RouteTable.Routes by reflection, keeps only entries whose value is a Route, and passes them to
 * BuildRoutePatternList. A configuration flag read in the constructor decides whether each kept
 * route is serialized to the debug log. Any exception during discovery is logged as a warning and
 * yields null instead of a list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Web;
using System.Web.Routing;
using LanlaTra.RouteCoverage;
using DalteNo.Logs;
using NLog;
using DalteNo.Configurations;
using DalteNo.Serialization;

namespace LanlaTra.AspNet.RouteCoverage
{
    /// <summary>
    /// Gets route patterns from the .NET 2.0 and above route coverage
    /// </summary>
    public class SystemWebRoutePatternParser : IRoutePatternParser
    {
        /// <summary>
        /// NLog logger for this class
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("SystemWebRoutePatternParser");

        /// <summary>
        /// Whether or not to log the discovered routes
        /// </summary>
        private readonly bool _logDiscoveredRoutes;

        /// <summary>
        /// Class to parse .NET 2.0 and above routes
        /// </summary>
        /// <param name="configuration">Agent configuration instance</param>
        public SystemWebRoutePatternParser(IConfiguration configuration)
        {
            // The flag is read once here, so a later change to the setting does not affect an
            // existing parser.
            _logDiscoveredRoutes = configuration.GetBoolValue("agent.dotnet.debug.log_discovered_routes");
        }

        /// <summary>
        /// Get the patterns for the routes in the application
        /// </summary>
        /// <param name="assemblies">Assemblies with defined routes</param>
        /// <returns>List of route patterns</returns>
        public List<RoutePattern> GetRoutePatterns(Assembly[] assemblies)
        {
            try
            {
                // Stays null when no assembly named System.Web is passed or it has no type whose
                // simple name is RouteCollection; the named map is then skipped and an empty list
                // is returned.
                Type routeCollectionType = null;
                for (var i = 0; i < assemblies.Length; i++)
                {
                    var assem = assemblies[i];
                    if (assem.GetName().Name == "System.Web")
                    {
                        foreach (Type t in assem.GetTypes())
                        {
                            if (t.Name == "RouteCollection")
                            {
                                routeCollectionType = t;
                                break;
                            }
                        }
                    }
                    // Stops scanning the remaining assemblies once the type has been found.
                    if (routeCollectionType != null)
                    {
                        break;
                    }
                }
                Dictionary<string, Route> namedSystemWebRoutes = new Dictionary<string, Route>();
                if (routeCollectionType != null)
                {
                    // If the non-public field is not present on this type, GetField gives null and
                    // the result is an empty list.
                    var namedMapField = routeCollectionType.GetField("_namedMap", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (namedMapField != null)
                    {
                        // Routes are read from the static RouteTable.Routes instance, not from the
                        // passed assemblies; the as cast gives null if the field holds some other
                        // type.
                        var namedMap = namedMapField.GetValue(System.Web.Routing.RouteTable.Routes) as Dictionary<string, RouteBase>;
                        if (namedMap != null)
                        {
                            foreach (var s in namedMap)
                            {
                                Route systemWebRoute = null;
                                // Other RouteBase subclasses are dropped because only Route
                                // exposes the Url, Defaults and Constraints used later.
                                if (s.Value is Route route)
                                {
                                    systemWebRoute = route;
                                }
                                if (systemWebRoute != null)
                                {
                                    // The first route stored under a name is kept and any later
                                    // one with the same key is ignored.
                                    if (!namedSystemWebRoutes.ContainsKey(s.Key))
                                    {
                                        namedSystemWebRoutes.Add(s.Key, systemWebRoute);
                                        if (_logDiscoveredRoutes)
                                        {
                                            // The message is built inside a delegate, so the route
                                            // is serialized only when the logger evaluates it.
                                            Logger.Debug(() =>
                                            {
                                                var routeJson = JsonUtil.SerializeObjectSafelyForLogging(systemWebRoute, null);
                                                return $"Coverage - GetRoutePatterns - New route pattern: {routeJson}";
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return BuildRoutePatternList(namedSystemWebRoutes);
            }
            catch (Exception e)
            {
                Logger.Warn(() =>
                {
                    return $"Coverage - {nameof(GetRoutePatterns)} - Error getting route pattern: {e}";
                });
            }
            // Reached only after an exception, so callers must handle null as well as an empty
            // list.
            return null;
        }

        /// <summary>
        /// Builds a pattern definition from a .NET 2.0 and above route
        /// </summary>
        /// <param name="routes">Context sensitive routes to convert to patterns</param>
        /// <returns>Patterns for the routes</returns>
        private List<RoutePattern> BuildRoutePatternList(Dictionary<string, Route> routes)
        {
            var routePatterns = new List<RoutePattern>();

            // One pattern is produced per stored route; the route names are not carried into the
            // patterns.
            foreach (var r in routes)
            {
                var route = r.Value;
                var routePattern = new RoutePattern()
                {
                    Url = route.Url
                };

                // A Route's Defaults and Constraints can be null, so each is checked before it is
                // iterated.
                var defaults = route.Defaults;
                if (defaults != null)
                {
                    foreach (var routeDefault in route.Defaults)
                    {
                        // ObjectType records the runtime type of the value, for example a default
                        // of 5 gives "System.Int32", while a null default gives a null ObjectType.
                        var itemInfo = new RouteItemDictionaryValue()
                        {
                            ObjectType = routeDefault.Value?.GetType().ToString(),
                            Object = routeDefault.Value
                        };
                        routePattern.Defaults.Add(routeDefault.Key, itemInfo);
                    }
                }

                if (route.Constraints != null)
                {
                    // Constraint values are copied the same way as defaults, so whatever object is
                    // stored, a string or a constraint instance, keeps its runtime type name.
                    foreach (var routeConstraint in route.Constraints)
                    {
                        var itemInfo = new RouteItemDictionaryValue()
                        {
                            ObjectType = routeConstraint.Value?.GetType().ToString(),
                            Object = routeConstraint.Value
                        };
                        routePattern.Constraints.Add(routeConstraint.Key, itemInfo);
                    }
                }

                routePatterns.Add(routePattern);
            }

            return routePatterns;
        }
    }
}
