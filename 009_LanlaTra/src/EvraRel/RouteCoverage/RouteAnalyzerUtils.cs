/*
 * Discovers ASP.NET MVC and Web API action methods by reflection and turns them into route
 * coverage records. GetRoutePatterns reads the named routes held in RouteTable.Routes through a
 * private RouteCollection field, and BuildRoutePatternList converts them into RoutePattern
 * objects. GetRoutes walks one assembly's public controllers and builds a text signature for each
 * action. It asks UrlPredictor for candidate URLs against the given patterns, then hands the
 * method's attribute type names to ParseAttributes, which makes one observation per URL and HTTP
 * verb. Results go to the caller through a callback rather than a return value, and the pattern
 * list comes in as an argument, such as the one GetRoutePatterns returns.
 */
using System;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.RouteCoverage;
using NLog;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Routing;

namespace EvraRel.RouteCoverage
{
    public static class RouteAnalyzerUtils
    {
        /// <summary>
        /// Returns the application's named routes as RoutePattern objects. The list is empty when
        /// System.Web or its private route map cannot be found, and the method returns null when
        /// reflection throws.
        /// </summary>
        public static List<RoutePattern> GetRoutePatterns(Assembly[] assemblies)
        {
            try
            {
                Type RouteCollection = null;
                // Only the assembly whose simple name is exactly System.Web is searched; if
                // several of its types have the simple name RouteCollection, the last one
                // enumerated wins.
                foreach (Assembly asm in assemblies)
                {
                    if (asm.GetName().Name != "System.Web")
                    {
                        continue;
                    }

                    Type[] types = asm.GetTypes();
                    foreach (var type in types)
                    {
                        if (type.Name == "RouteCollection")
                        {
                            RouteCollection = type;
                        }
                    }
                }

                Dictionary<string, System.Web.Routing.Route> uniqueRoutes = new Dictionary<string, System.Web.Routing.Route>();
                if (RouteCollection != null)
                {
                    // _namedMap is a private instance field, so it is fetched by reflection; if it
                    // is absent the method falls through and returns an empty list.
                    FieldInfo namedMap = RouteCollection.GetField("_namedMap", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (namedMap != null)
                    {
                        // The value is read from the static RouteTable.Routes, so the result
                        // reflects the routes registered in this process when the call runs; if
                        // the field holds some other type the pattern match fails and nothing is
                        // added.
                        if (namedMap.GetValue(RouteTable.Routes) is Dictionary<string, RouteBase> namedMapDict)
                        {
                            foreach (var item in namedMapDict)
                            {
                                // Only concrete Route entries carry a Url, defaults and
                                // constraints, so other RouteBase kinds are skipped.
                                if (item.Value is System.Web.Routing.Route route)
                                {
                                    if (!uniqueRoutes.ContainsKey(item.Key))
                                    {
                                        uniqueRoutes.Add(item.Key, route);
                                        // ReferenceLoopHandling.Ignore keeps serialization from
                                        // throwing when the route's object graph refers back to
                                        // itself.
                                        Logging.LogDebug(() => "Coverage - RouteAnalyzerUtils.GetRoutePatterns - New route pattern: " + JsonConvert.SerializeObject(route, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                                    }
                                }
                            }
                        }
                    }
                }
                return BuildRoutePatternList(uniqueRoutes);
            }
            catch (Exception ex)
            {
                // Any failure, such as a type load error from GetTypes, is logged and turned into
                // a null return, so callers must tell null apart from an empty list.
                Logging.LogWarning(() => $"Coverage - {nameof(RouteAnalyzerUtils)}.{nameof(GetRoutePatterns)} - Error getting route pattern: {ex}");
            }

            return null;
        }

        /// <summary>
        /// This will go through every assembly passed in, looks at every class in that assembly, determines if it is a controller, and looks at the public instance methods to determine if it is
        /// an endpoint an api call can be made to. The predicted urls come from the route patterns, the http verbs from the attributes on those methods.
        /// </summary>
        public static void GetRoutes(Assembly assembly, Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback, string frameworkName, List<RoutePattern> routePatterns)
        {
            // The callback is called once, but only if the framework is supported and the assembly
            // passes the inspection check; each early return skips the callback entirely.
            Logging.LogDebug(() => "Coverage - entering RouteAnalyzerUtils.GetRoutes - assembly: " + assembly.FullName);

            string baseControllerSignature;
            // The framework name must match one of these two strings exactly; it selects the
            // signature string that ShouldAssemblyBeInspected checks the assembly against.
            switch (frameworkName)
            {
                case "ASP.NET MVC":
                    baseControllerSignature = "System.Web.Mvc";
                    break;
                case "ASP.NET Web Api":
                    baseControllerSignature = "System.Web.Http";
                    break;
                default:
                    Logging.LogWarning(() => "Coverage - RouteAnalyzerUtils.GetRoutes - error getting routes, unsupported framework: " + frameworkName);
                    return;
            }
            if (!RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, baseControllerSignature))
                return;

            string controllerBaseClass;
            List<string> badReturnTypes;
            // A second switch on the same names picks the controller base class and the return
            // types that mark a method as an action; its default branch mirrors the first switch.
            switch (frameworkName)
            {
                case "ASP.NET MVC":
                    controllerBaseClass = "System.Web.Mvc.Controller";
                    badReturnTypes = new List<string>
                    {
                        "System.Web.Mvc.ActionResult"
                    };
                    break;
                case "ASP.NET Web Api":
                    controllerBaseClass = "System.Web.Http.ApiController";
                    badReturnTypes = new List<string>
                    {
                        "System.Net.Http.HttpResponseMessage",
                        "System.Web.Http.IHttpActionResult",
                        "System.Void",
                        "System.Object"
                    };
                    break;
                default:
                    Logging.LogWarning(() => $"Coverage - RouteAnalyzerUtils.GetRoutes - error getting routes, unsupported framework: {frameworkName}");
                    return;
            }

            var types = assembly.GetLoadableTypes();
            var routes = new List<RouteBasedCoverageDTM>();

            foreach (var type in types)
            {
                // Only public, concrete classes derived from the framework's controller base class
                // are treated as controllers.
                if (type.IsAbstract)
                    continue;
                if (!type.IsPublic)
                    continue;
                if (!type.InheritsFrom(controllerBaseClass))
                    continue;

                // DeclaredOnly limits the scan to methods declared on this class, so actions
                // inherited from a base controller are not listed for the derived class.
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Skip over property get/set since that would add a line for it
                    if (method.Name.StartsWith("get_") || method.Name.StartsWith("set_"))
                        continue;

                    // no return type? - this actually happens in kentico code.  not sure when this would be possible/legal
                    if (string.IsNullOrEmpty(method.ReturnType.FullName))
                        continue;

                    // Skip over methods that don't return one of the action return types or a task
                    if (!method.ReturnType.InheritsFrom(badReturnTypes)
                        && !method.ReturnType.InheritsFrom("System.Threading.Tasks.Task", true))
                        continue;

                    // Controller is the class's simple name including any suffix, e.g.
                    // HomeController, and Action is the method name as declared.
                    var potentialRoute = new PotentialRoute
                    {
                        Controller = type.Name,
                        Action = method.Name
                    };

                    // For Shop.HomeController.Edit(int id, string name) this yields
                    // "Shop.HomeController.Edit(System.Int32 id,System.String name)"; with no
                    // parameters it is "Shop.HomeController.Edit()".
                    var signature = new StringBuilder(type.FullName + "." + method.Name + "(");
                    var parameters = method.GetParameters();
                    if (parameters.Length > 0)
                    {
                        foreach (var parameter in parameters)
                        {
                            signature.Append(parameter.ParameterType).Append(" ").Append(parameter.Name).Append(",");
                        }
                        // Drops the trailing comma left by the loop; the length check always
                        // passes here because the builder already holds the type and method name.
                        if (signature.Length > 0)
                            signature.Remove(signature.Length - 1, 1);
                    }
                    signature.Append(")");

                    // UrlPredictor exposes its result through the static Urls property rather than
                    // a return value, so Urls is read immediately after this call for this route.
                    UrlPredictor.PredictUrlsForRoute(potentialRoute, routePatterns);
                    if (UrlPredictor.Urls.Any())
                    {
                        var attrString = new StringBuilder();
                        // Builds a comma-separated list of attribute type names, inherited ones
                        // included, e.g.
                        // "System.Web.Mvc.HttpPostAttribute,System.Web.Mvc.AuthorizeAttribute,".
                        // The trailing comma does no harm because ParseAttributes matches by
                        // substring.
                        foreach (var attribute in method.GetCustomAttributes(true))
                        {
                            attrString.Append(attribute.GetType()).Append(",");
                        }
                        // A null result, which comes from an unsupported framework, is simply not
                        // added.
                        var r = ParseAttributes(signature.ToString(), attrString.ToString(), UrlPredictor.Urls, frameworkName);
                        if (r != null)
                        {
                            routes.Add(r);
                        }
                    }
                    else
                    {
                        // Actions for which no URL could be predicted get no coverage entry, only
                        // this warning.
                        Logging.LogWarning(() => $"Coverage - {nameof(RouteAnalyzerUtils)}.{nameof(GetRoutes)} - Predicted URLs list was empty, skipped creating route object. Route: {signature}");
                    }
                }
            }

            Logging.LogDebug(() => $"Coverage - {nameof(RouteAnalyzerUtils)}.{nameof(GetRoutes)} - route count: {routes?.Count}");

            // The callback receives the list even when no routes were found.
            discoveredRoutesCallback(routes);
        }

        /// <summary>
        /// Maps each MVC verb attribute's full type name to its HTTP method; ParseAttributes looks
        /// for these names as substrings of the attribute list.
        /// </summary>
        private static readonly Dictionary<string, string> aspNetMvcMethodAttributeMap = new Dictionary<string, string>
        {
            { "System.Web.Mvc.HttpGetAttribute", "GET" },
            { "System.Web.Mvc.HttpPostAttribute", "POST" },
            { "System.Web.Mvc.HttpPatchAttribute", "PATCH" },
            { "System.Web.Mvc.HttpPutAttribute", "PUT" },
            { "System.Web.Mvc.HttpDeleteAttribute", "DELETE" },
            { "System.Web.Mvc.HttpOptionsAttribute", "OPTIONS" },
            { "System.Web.Mvc.HttpHeadAttribute", "HEAD" }
        };

        /// <summary>
        /// Same mapping for Web API, whose verb attributes live in System.Web.Http instead of
        /// System.Web.Mvc.
        /// </summary>
        private static readonly Dictionary<string, string> aspNetWebApiMethodAttributeMap = new Dictionary<string, string>
        {
            { "System.Web.Http.HttpGetAttribute", "GET" },
            { "System.Web.Http.HttpPostAttribute", "POST" },
            { "System.Web.Http.HttpPatchAttribute", "PATCH" },
            { "System.Web.Http.HttpPutAttribute", "PUT" },
            { "System.Web.Http.HttpDeleteAttribute", "DELETE" },
            { "System.Web.Http.HttpOptionsAttribute", "OPTIONS" },
            { "System.Web.Http.HttpHeadAttribute", "HEAD" }
        };


        /// <summary>
        /// Parse attributes for http verb. For each url passed in, add an observation for every http verb attribute found, or one without a verb if there is none.
        /// </summary>
        public static RouteBasedCoverageDTM ParseAttributes(string route, string attributes, List<string> urls, string frameworkName)
        {
            // This early return builds the record through the constructor with a null verb and
            // comes before the framework check below, so an empty attribute list never yields
            // null.
            if (string.IsNullOrEmpty(attributes)) // not all api calls have an attribute. most frameworks assume an HTTP get call if the method is done as Index
                return new RouteBasedCoverageDTM(route, frameworkName, null, urls);

            Dictionary<string, string> methodAttributeMap;
            switch (frameworkName)
            {
                case "ASP.NET MVC":
                    methodAttributeMap = aspNetMvcMethodAttributeMap;
                    break;
                case "ASP.NET Web Api":
                    methodAttributeMap = aspNetWebApiMethodAttributeMap;
                    break;
                default:
                    Logging.LogWarning(() => "Coverage - RouteAnalyzerUtils.ParseAttributes - error parsing attributes, unsupported framework: " + frameworkName);
                    return null;
            }

            var allObservations = new List<RoutedBasedCoverageObservationDTM>();
            // Every URL is matched against every verb. For example, two URLs and a method marked
            // HttpPost and HttpPut give four observations: each URL once with POST and once with
            // PUT.
            foreach (var url in urls)
            {
                // Comparing against this count shows whether the current URL got any verb, so a
                // method whose attributes include no verb attribute (say only AuthorizeAttribute)
                // still gets one observation per URL with a null Verb.
                var observationCountBefore = allObservations.Count;
                foreach (var map in methodAttributeMap)
                {
                    if (attributes.Contains(map.Key))
                    {
                        allObservations.Add(new RoutedBasedCoverageObservationDTM
                        {
                            Url = url,
                            Verb = map.Value
                        });
                    }
                }

                // If there is no verb set, just add it on
                if (allObservations.Count == observationCountBefore)
                {
                    allObservations.Add(new RoutedBasedCoverageObservationDTM {Url = url});
                }
            }

            // Count starts at zero and the observations are added through AddObservation, unlike
            // the attribute-less case, which passes the URLs to the constructor.
            var cvDto = new RouteBasedCoverageDTM
            {
                Count = 0,
                Framework = frameworkName,
                Signature = route,
            };
            foreach (var observation in allObservations)
            {
                cvDto.AddObservation(observation.Verb, observation.Url, true);
            }

            return cvDto;
        }

        /// <summary>
        /// Builds the list of route patterns, with their defaults and constraints, from the routes discovered in the app.
        /// </summary>
        /// <param name="routes">Dictionary of all routes discovered in app</param>
        public static List<RoutePattern> BuildRoutePatternList(Dictionary<string, System.Web.Routing.Route> routes)
        {
            // Copies each route's Url, Defaults and Constraints into a RoutePattern; the route
            // names used as dictionary keys are not carried over.
            var routePatternList = new List<RoutePattern>();

            foreach (var kvp in routes)
            {
                var route = kvp.Value;
                var routePattern = new RoutePattern
                {
                    Url = route.Url
                };

                // A Route may have null Defaults or Constraints, and then the pattern keeps the
                // empty dictionary its constructor created. A default controller = "Home" becomes
                // an item with ObjectType System.String and Object "Home".
                if (route.Defaults != null)
                {
                    // Each default and constraint is stored together with its runtime type name; a
                    // null value is stored with a null type name.
                    foreach (var defaultPair in route.Defaults)
                    {
                        routePattern.Defaults.Add(defaultPair.Key, new RoutePatternDictItem
                        {
                            ObjectType = defaultPair.Value?.GetType().ToString(),
                            Object = defaultPair.Value
                        });
                    }
                }
                // Constraints are copied the same way; a string constraint such as a regex is kept
                // with ObjectType System.String.
                if (route.Constraints != null)
                {
                    foreach (var constrainPair in route.Constraints)
                    {
                        routePattern.Constraints.Add(constrainPair.Key, new RoutePatternDictItem
                        {
                            ObjectType = constrainPair.Value?.GetType().ToString(),
                            Object = constrainPair.Value
                        });
                    }
                }

                // One pattern is added per route, in the order the input dictionary enumerates.
                routePatternList.Add(routePattern);
            }

            return routePatternList;
        }
    }
}
