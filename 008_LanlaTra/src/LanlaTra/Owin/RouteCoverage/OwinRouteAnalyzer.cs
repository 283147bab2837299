/*
 * Finds the routes of ASP.NET MVC and Web API applications in two ways. GetRoutePatterns reads the
 * configured route templates with their constraints and defaults. GetRoutes scans an assembly for
 * public controller action methods and builds a signature for each. GetRoutes does not return its
 * result: it passes the whole list to the caller's callback in one call. Both methods log what
 * they find, and GetRoutePatterns also logs its failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;
using DalteNo.Utilities;
using EvraRel.Reflection;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.RouteCoverage;
using Newtonsoft.Json;
using LanlaTra.Utilities.ReflectionMagic;

namespace LanlaTra.Owin.RouteCoverage
{
    public class OwinRouteAnalyzer : IOwinRouteAnalyzer
    {
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;

        public OwinRouteAnalyzer(IRouteSignatureBuilder routeSignatureBuilder)
        {
            _routeSignatureBuilder = routeSignatureBuilder;
        }

        /// <summary>
        /// A null dictionary gives null rather than an empty one, so a route without constraints or
        /// defaults keeps null for that property.
        /// </summary>
        private static RouteItemDictionary ToRouteItems(IDictionary<string, object> items)
        {
            if (items == null)
            {
                return null;
            }

            var routeItems = new RouteItemDictionary();
            // Each entry is stored under its own key, and the last write wins for any key.
            foreach (var y in items)
            {
                routeItems[y.Key] = new RouteItemDictionaryValue { Object = y, ObjectType = y.GetType().ToString() };
            }
            return routeItems;
        }

        public List<RoutePattern> GetRoutePatterns(HttpConfigurationAccessor httpConfigurationAccessor)
        {
            try
            {
                var list = new List<RoutePattern>();

                // Routes that are not fully bound, or that have an empty template, add nothing to
                // the list.
                foreach (var route in httpConfigurationAccessor.Routes)
                {
                    if (!route.IsFullyBound)
                    { continue; }

                    if (!string.IsNullOrEmpty(route.RouteTemplate))
                    {
                        var routePattern = new RoutePattern
                        {
                            Url = route.RouteTemplate,
                            Constraints = ToRouteItems(route.Constraints),
                            Defaults = ToRouteItems(route.Defaults)
                        };
                        list.Add(routePattern);
                        // Reference loops are ignored while serializing, so a cycle in a
                        // constraint or default value does not throw inside the log message. The
                        // message is built only if debug logging asks for it.
                        Logging.LogDebug(() => "Coverage - OwinRouteAnalyzer.GetRoutePatterns - New route pattern: " + JsonConvert.SerializeObject(routePattern, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                    }
                }

                return list;
            }
            catch (Exception e)
            {
                // Any exception means the whole result is dropped. The caller gets null, not the
                // routes collected so far.
                Logging.LogWarning(() => $"Coverage - {nameof(OwinRouteAnalyzer)}.{nameof(GetRoutePatterns)} - Error getting route pattern: {e}");
            }

            return null;
        }

        public void GetRoutes(Assembly assembly, DiscoveredRouteCallback discoveredRoutesCallback, string frameworkName)
        {
            Logging.LogDebug(() => "Coverage - entering OwinRouteAnalyzer.GetRoutes - assembly: " + assembly.FullName);
            //Currently only supporting ASP.NET MVC and API
            //If support is added for other frameworks please add them to both blocks below
            //so the correct types are queried.
            string controllerTypeName;
            List<string> returnTypeBaseNames;
            // The framework name must match one of these strings exactly. Any other name logs a
            // warning and returns without calling the callback.
            switch (frameworkName)
            {
                case "ASP.NET MVC":
                    // Assemblies that this check rejects are skipped quietly, and the callback is
                    // not invoked for them.
                    if (!RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.Web.Mvc"))
                    {                        
                        Logging.LogVerbose(() => "Skipping route discovery for assembly:" + assembly.FullName);
                        return;
                    }
                    controllerTypeName = "System.Web.Mvc.Controller";
                    returnTypeBaseNames = new List<string>()
                    {
                        "System.Web.Mvc.ActionResult"
                    };
                    break;
                case "ASP.NET Web Api":
                    if (!RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.Web.Http"))
                    {
                        Logging.LogVerbose(() => "Skipping route discovery for assembly:" + assembly.FullName);
                        return;
                    }
                    controllerTypeName = "System.Web.Http.ApiController";
                    returnTypeBaseNames = new List<string>()
                    {
                        "System.Net.Http.HttpResponseMessage",
                        "System.Web.Http.IHttpActionResult",
                        "System.Void",
                        "System.Object"
                    };
                    break;
                default:
                    Logging.LogWarning(() => "Coverage - OwinRouteAnalyzer.GetRoutes - error getting routes, unsupported framework: " + frameworkName);
                    return;
            }
            var types = assembly.GetLoadableTypes();
            var discoveredRoutes = new List<DiscoveredRouteCallbackItem>();
            for (var i = 0; i < types.Length; i++)
            {
                var type = types[i];
                // Only concrete public types whose inheritance chain matches the chosen controller
                // type name are treated as controllers.
                if (type.IsAbstract
                    || !type.IsPublic
                    || !TypeUtil.InheritsFrom(type, controllerTypeName))
                {
                    continue;
                }
                // DeclaredOnly leaves out public methods inherited from base controllers, so only
                // actions declared on each type itself are listed.
                var methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                for (int j = 0; j < methods.Length; j++)
                {
                    MethodInfo method = methods[j];
                    // Property accessors are left out by their get_/set_ prefix. So are methods
                    // whose return type has no full name, such as an open generic parameter. A
                    // method is kept only if its return type matches one of the listed base names,
                    // or a type whose name starts with System.Threading.Tasks.Task, which also
                    // covers Task of T.
                    if (method.Name.StartsWith("get_")
                        || method.Name.StartsWith("set_")
                        || string.IsNullOrEmpty(method.ReturnType.FullName)
                        || (!TypeUtil.InheritsFrom(method.ReturnType, returnTypeBaseNames)
                            && !TypeUtil.InheritsFrom(method.ReturnType, "System.Threading.Tasks.Task", startsWith: true)))
                    {
                        continue;
                    }
                    var discoveredRoute = new DiscoveredRouteCallbackItem(_routeSignatureBuilder.CreateSignature(type, method), frameworkName);
                    discoveredRoutes.Add(discoveredRoute);
                }
            }
            Logging.LogDebug(() => $"Coverage - {nameof(OwinRouteAnalyzer)}.{nameof(GetRoutes)} - route count: {discoveredRoutes.Count}");
            // The callback runs once with every route found, even when the list is empty.
            discoveredRoutesCallback(discoveredRoutes);
        }
    }
}
