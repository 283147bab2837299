using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Routing;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.RouteCoverage;
using Newtonsoft.Json;

namespace LanlaTra.AspNet.RouteCoverage
{
    /// <inheritdoc />
    public class AspNetRouteAnalyzer : IAspNetRouteAnalyzer
    {
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;

        /// <summary>
        /// initializes instance object from IoC
        /// </summary>
        /// <param name="routeSignatureBuilder"></param>
        public AspNetRouteAnalyzer(IRouteSignatureBuilder routeSignatureBuilder)
        {
            _routeSignatureBuilder = routeSignatureBuilder;
        }

        /// <summary>
        /// Returns a list of RoutePattern objects. A RoutePattern is in Telrario's format 
        /// and should be able to match with a DiscoveredRoute object.
        /// </summary>
        /// <returns></returns>
        public List<RoutePattern> GetRoutePatterns(Assembly[] assemblies)
        {
            // Any exception while reading the route table is logged and turns into a null result,
            // so callers must treat null as "no patterns".
            try
            {
                // find the RouteCollection type in the System.Web assembly
                Type systemWebType = null;
                for (int i = 0; i < assemblies.Length; i++)
                {
                    var assembly = assemblies[i];
                    // Only the System.Web assembly is searched; if it is not in the array, no
                    // patterns are read and an empty list is returned.
                    if (assembly.GetName().Name != "System.Web") { continue; }

                    var types = assembly.GetTypes();
                    for (int j = 0; j < types.Length; j++)
                    {
                        // The last type named RouteCollection wins; the loop does not stop at the
                        // first match.
                        if (types[j].Name == "RouteCollection") { systemWebType = types[j]; }
                    }
                }
                
                var namedMap = new Dictionary<string, Route>();
                if (systemWebType != null)
                {
                    // The RouteCollection class contains a private '_namedMap' dictionary.
                    // The key is the 'name' of the route pattern, and the value is a RouteBase object.

                    // reflect the value for the '_namedMap' field
                    var fieldInfo = systemWebType.GetField("_namedMap",
                        BindingFlags.Instance | BindingFlags.NonPublic);

                    // get the RouteCollection object from a static object
                    var routeCollection = RouteTable.Routes;

                    // extract values from dictionary and covert to 'name - RouteBase' pair
                    var lookup = fieldInfo?.GetValue(routeCollection) as Dictionary<string, RouteBase>;

                    // The private field is read by name, so if it is absent or not a
                    // Dictionary<string, RouteBase>, the result is an empty list rather than an
                    // error.
                    if (lookup != null)
                    {
                        // iterate over the dictionary of routes
                        foreach (var pair in lookup)
                        {
                            Route route = null;

                            var routeBase = pair.Value;
                            route = routeBase as Route;

                            // Only concrete Route entries carry a Url, defaults and constraints,
                            // so other RouteBase kinds are skipped.
                            if (route == null) { continue; }

                            // Keys repeated across the loop are kept once, first one wins, which
                            // avoids Add throwing on a duplicate key.
                            if (!namedMap.ContainsKey(pair.Key))
                            {
                                namedMap.Add(pair.Key, route);
                                // Ignoring reference loops keeps serialization of the route object
                                // graph from throwing inside the debug message.
                                Logging.LogDebug(() => $"Coverage - AspNetRouteAnalyzer.GetRoutePatterns - New route pattern: {JsonConvert.SerializeObject(route, new JsonSerializerSettings {ReferenceLoopHandling = ReferenceLoopHandling.Ignore})}");
                            }
                        }
                    }
                }

                return BuildRoutePatternList(namedMap);
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() => $"Coverage - {nameof(AspNetRouteAnalyzer)}.{nameof(GetRoutePatterns)} - Error getting route pattern: {ex}");
            }

            return null;
        }

        ///<inheritdoc />
        public void GetRoutes(Assembly assembly, DiscoveredRouteCallback discoveredRoutesCallback, string frameworkName)
        {
            Logging.LogDebug(() => $"Coverage - entering AspNetRouteAnalyzer.GetRoutes - assembly: {assembly.FullName}");

            string controllerBaseType;
            List<string> controllerActionResponseTypes;

            // This first switch picks only a namespace prefix for the cheap assembly filter; the
            // full base type names are assigned after the filter passes.
            if (frameworkName == "ASP.NET Web Api")
            {
                controllerBaseType = "System.Web.Http";
            }
            else if (frameworkName == "ASP.NET MVC")
            {
                controllerBaseType = "System.Web.Mvc";
            }
            else
            {
                Logging.LogWarning(() => $"Coverage - AspNetRouteAnalyzer.GetRoutes - error getting routes, unsupported framework: {frameworkName}");
                return;
            }

            // Assemblies that the filter rejects for this framework's namespace are never scanned,
            // and the callback is not invoked for them.
            if (!RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, controllerBaseType)) { return; }

            // get controller base type
            if (frameworkName == "ASP.NET MVC")
            {
                controllerBaseType = "System.Web.Mvc.Controller";
                controllerActionResponseTypes = new List<string> { "System.Web.Mvc.ActionResult" };
            }
            else if (frameworkName == "ASP.NET Web Api")
            {
                controllerBaseType = "System.Web.Http.ApiController";
                controllerActionResponseTypes = new List<string> {
                    "System.Net.Http.HttpResponseMessage",
                    "System.Web.Http.IHttpActionResult",
                    "System.Void",
                    "System.Object" // also supports a Type or object return value for controller actions
                }; 
            }
            else
            {
                // Unreachable once the first check passed, but it keeps both locals definitely
                // assigned for the compiler.
                Logging.LogWarning(() => $"Coverage - AspNetRouteAnalyzer.GetRoutes - error getting routes, unsupported framework: {frameworkName}");
                return;
            }

            // parse all controllers in targeted framework project
            var types = assembly.GetLoadableTypes();
            var discoveredRoutes = new List<DiscoveredRouteCallbackItem>();

            for (int i = 0; i < types.Length; i++)
            {
                var type = types[i];
                if (type.IsAbstract) { continue; } // don't look at abstract types
                if (!type.IsPublic) { continue; } // don't look at non-public types
                if (!TypeUtil.InheritsFrom(type, controllerBaseType, false)) { continue; } // not a controller if it doesn't inherit from the controller base type

                // DeclaredOnly limits actions to methods written on the controller itself, so
                // inherited base-class methods are not reported.
                var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                for (int j = 0; j < methods.Length; j++)
                {
                    var method = methods[j];
                    // Property accessors are compiled as get_/set_ methods and would otherwise
                    // pass the return-type test.
                    if (method.Name.StartsWith("get_")) { continue; } // don't look at class properties
                    if (method.Name.StartsWith("set_")) { continue; } // don't look at class property setters
                    if (string.IsNullOrEmpty(method.ReturnType.FullName)) { continue; } // no return type (eg, constructors, destructors)
                    // Task and Task<T> returns count as actions for async controllers regardless
                    // of the wrapped type; other return types are not treated as actions.
                    if (!TypeUtil.InheritsFrom(method.ReturnType, controllerActionResponseTypes, false)
                        && !TypeUtil.InheritsFrom(method.ReturnType, "System.Threading.Tasks.Task", true)) { continue; } // method is neither a valid controller action nor a task

                    // build route uri pattern
                    string urlPattern = _routeSignatureBuilder.CreateSignature(type, method);
                    DiscoveredRouteCallbackItem newDiscoveredRoute = new DiscoveredRouteCallbackItem(urlPattern, frameworkName);
                    discoveredRoutes.Add(newDiscoveredRoute);
                }
            }

            Logging.LogDebug(() => $"Coverage - {nameof(AspNetRouteAnalyzer)}.{nameof(GetRoutes)} - route count: {discoveredRoutes.Count}");
            // The callback runs exactly once per inspected assembly, even when the list is empty.
            discoveredRoutesCallback.Invoke(discoveredRoutes);
        }

        /// <summary>
        /// Builds a list of RoutePattern objects from a collection of Route objects
        /// </summary>
        /// <param name="routes"></param>
        /// <returns></returns>
        public List<RoutePattern> BuildRoutePatternList(Dictionary<string, Route> routes)
        {
            var patternList = new List<RoutePattern>();
            foreach(var urlPattern in routes)
            {
                Route route = urlPattern.Value;
                var rp = new RoutePattern
                {
                    Url = route.Url
                };

                if (route.Defaults != null)
                {
                    foreach (var defaultParam in route.Defaults)
                    {
                        RoutePatternDictItem def = new RoutePatternDictItem
                        {
                            ObjectType = defaultParam.Value?.GetType().ToString(),
                            Object = defaultParam.Value
                        };
                        // Each Route's dictionary keys are unique, so Add cannot collide within
                        // one pattern.
                        rp.Defaults.Add(defaultParam.Key, def);
                    }
                }

                if(route.Constraints != null)
                {
                    foreach(var constraintParam in route.Constraints)
                    {
                        RoutePatternDictItem con = new RoutePatternDictItem
                        {
                            ObjectType = constraintParam.Value?.GetType().ToString(),
                            Object = constraintParam.Value
                        };
                        rp.Constraints.Add(constraintParam.Key, con);
                    }
                }

                patternList.Add(rp);
            }

            return patternList;
        }
    }
}
