/*
 * Collects route information for coverage in two independent, static ways. GetRoutePatterns uses
 * the passed assemblies only to locate System.Web's RouteCollection type. It then reads that
 * type's private "_namedMap" field from the global RouteTable.Routes and converts the named Route
 * entries into RoutePattern objects through BuildRoutePatternList. GetRoutes instead scans one
 * assembly for public, non-abstract MVC or Web API controller classes and passes a list of
 * signature keys for their action methods to a callback. The two paths share no state.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.RouteCoverage;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Routing;

namespace LanlaTra.AspNet.RouteCoverage
{
    public static class RouteAnalyzerUtils
    {
        /**
          * Gets the routes from the Reflection Arrays we are passed
          **/
        public static List<RoutePattern> GetRoutePatterns(Assembly[] assemblies)
        {
            // Keyed by route name; a name already present is skipped, so the first Route seen for
            // a name is kept.
            Dictionary<string, Route> allRoutes = new Dictionary<string, Route>();
            Type routeCollectionT = null;

            try
            {
                // Find the route container
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Assembly assm = assemblies[i];
                    // Only an assembly named exactly "System.Web" is searched; if several of its
                    // types are named RouteCollection, the last one found is kept.
                    if (assm.GetName().Name != "System.Web")
                    {
                        continue;
                    }

                    Type[] thisTypes = assm.GetTypes();
                    for (int j = 0; j < thisTypes.Length; j++)
                    {
                        Type thisT = thisTypes[j];
                        if (thisT.Name != "RouteCollection")
                        {
                            continue;
                        }

                        routeCollectionT = thisT;
                    }
                }

                // Easily convert from route collection to dictionary
                if (routeCollectionT != null)
                {
                    // If the private field is not found, or its value is not a Dictionary<string,
                    // RouteBase>, allRoutes stays empty and an empty list is returned. The value
                    // is read from the static RouteTable.Routes, not from the passed assemblies.
                    FieldInfo fieldInfo = routeCollectionT.GetField("_namedMap", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fieldInfo != null)
                    {
                        Dictionary<string, RouteBase> valueAsDict = fieldInfo.GetValue(System.Web.Routing.RouteTable.Routes) as Dictionary<string, RouteBase>;
                        if (valueAsDict != null)
                        {
                            foreach (KeyValuePair<string, RouteBase> thisRouteKVP in valueAsDict)
                            {
                                // Named entries that are other RouteBase subclasses are skipped,
                                // since only Route exposes the Url, Defaults and Constraints
                                // copied later.
                                Route route = thisRouteKVP.Value as Route;
                                if (route == null)
                                {
                                    continue;
                                }

                                if (allRoutes.ContainsKey(thisRouteKVP.Key))
                                {
                                    continue;
                                }

                                allRoutes.Add(thisRouteKVP.Key, route);
                                // Json.NET throws on self-referencing loops by default; ignoring
                                // them keeps this debug log from failing the whole scan.
                                Logging.LogDebug(() => $"Coverage - {nameof(RouteAnalyzerUtils)}.{nameof(GetRoutePatterns)} - New route pattern: {JsonConvert.SerializeObject(route, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                            }
                        }
                    }
                }

                return BuildRoutePatternList(allRoutes);
            }
            catch (Exception e)
            {
                // Any exception, for example from GetTypes, is only logged.
                Logging.LogWarning(() => $"Coverage - {nameof(RouteAnalyzerUtils)}.{nameof(GetRoutePatterns)} - Error getting route pattern: {e}");
            }
            // Reached only after an exception, so callers get null rather than an empty list and
            // must handle both.
            return null;
        }

        /**
         * Gets all of the routes offered by the given assembly
         **/
        public static void GetRoutes(Assembly assembly, DiscoveredRouteCallback discoveredRoutesCallback, string frameworkName)
        {
            Logging.LogDebug(() => $"Coverage - entering {nameof(RouteAnalyzerUtils)}.{nameof(GetRoutes)} - assembly: {assembly.FullName}");

            // Map possible frameworks to the relevant assembly names
            string validateAssemblyName;
            // An unsupported framework name returns before the callback is called, so no list is
            // reported at all.
            switch (frameworkName)
            {
                case "ASP.NET MVC":
                    validateAssemblyName = "System.Web.Mvc";
                    break;
                case "ASP.NET Web Api":
                    validateAssemblyName = "System.Web.Http";
                    break;
                default:
                    Logging.LogWarning(() => $"Coverage - {nameof(RouteAnalyzerUtils)}.{nameof(GetRoutes)} - error getting routes, unsupported framework: {frameworkName}");
                    return;
            }

            // A rejected assembly also returns without calling the callback.
            if (!RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, validateAssemblyName))
            {
                return;
            }

            // Get the relevant types
            string shouldAssignFrom;
            // Despite the name, this list holds the return types that qualify a method as an
            // action: a method is kept only when its return type matches one of these or matches
            // Task.
            List<string> exceptForThese;
            switch (frameworkName)
            {
                case "ASP.NET MVC":
                    shouldAssignFrom = "System.Web.Mvc.Controller";
                    exceptForThese = new List<string>
                    {
                        "System.Web.Mvc.ActionResult",
                    };
                    break;

                case "ASP.NET Web Api":
                    shouldAssignFrom = "System.Web.Http.ApiController";
                    exceptForThese = new List<string>
                    {
                        "System.Net.Http.HttpResponseMessage",
                        "System.Web.Http.IHttpActionResult",
                        // This supports non-synchronous routes (public async Task Get())
                        "System.Void",
                        "System.Object",
                    };
                    break;
                default:
                    Logging.LogWarning(() => $"Coverage - {nameof(RouteAnalyzerUtils)}.{nameof(GetRoutes)} - error getting routes, unsupported framework: {frameworkName}");
                    return;
            }

            // Every type is tested in turn, and a type is skipped as soon as one of the following
            // checks fails.
            Type[] allTypes = assembly.GetLoadableTypes();
            List<DiscoveredRouteCallbackItem> discoveredRoutes = new List<DiscoveredRouteCallbackItem>();

            for (int i = 0; i < allTypes.Length; i++)
            {
                Type thisT = allTypes[i];

                // Do not track abstract types at any level
                if (thisT.IsAbstract)
                {
                    continue;
                }

                // Only public types are valid MVC/API controllers
                if (!thisT.IsPublic)
                {
                    continue;
                }

                // For each type, include only those deriving from Controller
                if (!thisT.InheritsFrom(shouldAssignFrom, false))
                {
                    continue;
                }

                // DeclaredOnly leaves out methods inherited from base controllers, so only methods
                // written on the class itself are considered.
                MethodInfo[] methods = thisT.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                //  foreach public method
                for (int k = 0; k < methods.Length; k++)
                {
                    MethodInfo thisMethod = methods[k];

                    // Do not capture "get_Property()" or "set_Property(property value)"
                    if (thisMethod.Name.StartsWith("get_"))
                    {
                        continue;
                    }
                    if (thisMethod.Name.StartsWith("set_"))
                    {
                        continue;
                    }

                    // Do not track top-level controller action methods which return anything except those in the exceptForThese List or a Task
                    if (string.IsNullOrEmpty(thisMethod.ReturnType.FullName))
                    {
                        continue;
                    }
                    if (!thisMethod.ReturnType.InheritsFrom(exceptForThese, false) && !thisMethod.ReturnType.InheritsFrom("System.Threading.Tasks.Task", true))
                    {
                        continue;
                    }

                    // Track methods as controller action methods - excluding method overloads, only match based on controller > method > params
                    StringBuilder routeKeyStringbuilder = new StringBuilder($"{thisT.FullName}.{thisMethod.Name}(");
                    ParameterInfo[] methodArgs = thisMethod.GetParameters();
                    if (methodArgs.Length > 0)
                    {
                        foreach (ParameterInfo thisMethodArg in methodArgs)
                        {
                            routeKeyStringbuilder.Append(thisMethodArg.ParameterType).Append(" ").Append(thisMethodArg.Name).Append(",");
                        }
                        // If we have any arguments remove ther last "," char and close with ")"
                        if (routeKeyStringbuilder.Length > 0)
                        {
                            // Drops the comma appended after the last parameter; the prefix means
                            // the length is never zero here.
                            routeKeyStringbuilder.Remove(routeKeyStringbuilder.Length - 1, 1);
                        }
                    }
                    routeKeyStringbuilder.Append(")");  // This trailing ")" makes this work for 0-length parameter arrays

                    DiscoveredRouteCallbackItem newDiscoveredRouteItem = new DiscoveredRouteCallbackItem(routeKeyStringbuilder.ToString(), frameworkName);
                    discoveredRoutes.Add(newDiscoveredRouteItem);
                }
            }

            Logging.LogDebug(() => $"Coverage - {nameof(RouteAnalyzerUtils)}.{nameof(GetRoutes)} - route count: {discoveredRoutes.Count}");
            // Called once per inspected assembly, possibly with an empty list when no action
            // methods were found.
            discoveredRoutesCallback(discoveredRoutes);
        }

        // Public to aid in evaluating the RouteAnalyzer
        public static List<RoutePattern> BuildRoutePatternList(Dictionary<string, Route> routes)
        {
            // Produces one RoutePattern per Route, with Url copied and each Defaults and
            // Constraints entry wrapped as a RoutePatternDictItem.
            List<RoutePattern> reportedRouteList = new List<RoutePattern>();
            foreach (KeyValuePair<string, Route> thisRouteKVP in routes)
            {
                Route thisRoute = thisRouteKVP.Value;

                RoutePattern currentRoutePattern = new RoutePattern
                {
                    Url = thisRoute.Url
                };
                // Defaults and Constraints are checked for null because a Route may have neither;
                // in that case the pattern keeps only its Url.
                if (thisRoute.Defaults != null)
                {
                    foreach (KeyValuePair<string, object> itemInDefaults in thisRoute.Defaults)
                    {
                        RoutePatternDictItem createdDictItem = new RoutePatternDictItem
                        {
                            ObjectType = itemInDefaults.Value?.GetType().ToString(),
                            Object = itemInDefaults.Value
                        };
                        currentRoutePattern.Defaults.Add(itemInDefaults.Key, createdDictItem);
                    }
                }
                if (thisRoute.Constraints != null)
                {
                    foreach (KeyValuePair<string, object> thisConstraint in thisRoute.Constraints)
                    {
                        RoutePatternDictItem createdDictItem = new RoutePatternDictItem
                        {
                            ObjectType = thisConstraint.Value?.GetType().ToString(),
                            Object = thisConstraint.Value
                        };
                        currentRoutePattern.Constraints.Add(thisConstraint.Key, createdDictItem);
                    }
                }

                reportedRouteList.Add(currentRoutePattern);
            }
            return reportedRouteList;
        }
    }
}
