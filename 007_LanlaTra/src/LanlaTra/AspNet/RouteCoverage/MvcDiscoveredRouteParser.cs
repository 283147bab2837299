/*
 * Turns controller types into DiscoveredRouteItem entries. For each public instance method
 * declared directly on a controller, other than property accessors and NonAction methods, it
 * builds a signature and resolves a URL. A direct route pattern bound to that exact MethodInfo
 * takes priority; otherwise the URL is predicted from the conventional patterns using the action
 * name and the controller type name. The HTTP verb comes from the method's attributes. MVC
 * attributes are recognised by comparing full type-name strings, and a method that yields no URL
 * or throws is skipped.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanlaTra.AspNet.RouteCoverage
{
    public class MvcDiscoveredRouteParser : IDiscoveredRouteParser
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("MvcDiscoveredRouteParser");
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;
        private readonly IMvcUrlPredictor _mvcUrlPredictor;

        public MvcDiscoveredRouteParser(IRouteSignatureBuilder routeSignatureBuilder, IMvcUrlPredictor mvcUrlPredictor)
        {
            _routeSignatureBuilder = routeSignatureBuilder;
            _mvcUrlPredictor = mvcUrlPredictor;
        }

        public List<DiscoveredRouteItem> GetRoutes(IMvcControllerSelector controllerSelector,
            List<RoutePattern> routePatterns)
        {
            var discoveredRoutes = new List<DiscoveredRouteItem>();
            // Direct patterns without a DirectRouteMethodInfo are excluded here and are also not
            // conventional, so they are never used.
            var directRoutes = routePatterns.Where(r => r.IsDirectRoute && r.DirectRouteMethodInfo != null).ToList();
            var conventionalRoutes = routePatterns.Where(r => !r.IsDirectRoute).ToList();
            foreach (var type in controllerSelector.GetControllerTypes())
            {
                // DeclaredOnly leaves out methods inherited from base controller classes. The
                // get_/set_ filter drops property accessors.
                var actions = type.GetMethods(BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance)
                    .Where(m => !m.Name.StartsWith("get_") && !m.Name.StartsWith("set_"));

                foreach (var actionMethod in actions)
                {
                    try
                    {
                        // Passing true includes attributes inherited from overridden base
                        // declarations.
                        var attributes = actionMethod.GetCustomAttributes(true);

                        // If NonActionAttribute is found do not discover this method as a route
                        if (Array.Exists(attributes, a => a.GetType().ToString() == "System.Web.Mvc.NonActionAttribute")) continue;

                        var actionId = _routeSignatureBuilder.CreateSignature(type, actionMethod);

                        // `??` means the conventional prediction runs only when no direct pattern
                        // matched. The controller name passed is the raw type name, for example
                        // "HomeController".
                        var url = GetDirectRouteUrl(actionMethod, directRoutes) ??
                                  GetConventionalRouteUrl(GetActionName(attributes, actionMethod), type.Name, conventionalRoutes);
                        // A null or empty URL means no pattern fit this action, so it is not
                        // reported.
                        if (string.IsNullOrEmpty(url)) continue;

                        var actionVerb = GetActionVerb(attributes);
                        discoveredRoutes.Add(new DiscoveredRouteItem(actionId, "ASP.NET MVC", actionVerb, url));
                    }
                    catch (Exception e)
                    {
                        // The catch is per method, so one bad action does not stop the rest of the
                        // controller from being scanned.
                        Logger.Warn(e, "Coverage - Skipping discovered route due to unexpected error");
                    }
                }
            }

            Logger.Debug(() => $"Coverage - Route count: {discoveredRoutes.Count}");
            return discoveredRoutes;
        }

        private string GetConventionalRouteUrl(string actionName, string controllerName, List<RoutePattern> conventionalRoutePatterns)
        {
            return _mvcUrlPredictor.PredictUrlForConventionalRoute(new PotentialRoute(controllerName, actionName), conventionalRoutePatterns);
        }

        private string GetDirectRouteUrl(MethodInfo actionMethod, List<RoutePattern> routePatterns)
        {
            // If several direct patterns point at the same method, the first one in list order
            // wins.
            var routePattern =
                routePatterns.FirstOrDefault(r => r.IsDirectRoute && r.DirectRouteMethodInfo == actionMethod);
            var url = routePattern?.Url;
            if (url != null)
            {
                // Normalises the URL to a leading slash: "api/items" becomes "/api/items", and
                // "/api/items" is returned unchanged.
                return url.StartsWith("/") ? url : $"/{url}";
            }

            return null;
        }

        /// <summary>
        /// Reads the Name property of an ActionName attribute through reflection. For example, a
        /// method Index marked [ActionName("Home")] yields "Home". It falls back to the method name
        /// when there is no such attribute or its Name is not a string.
        /// </summary>
        private string GetActionName(object[] actionAttributes, MethodInfo actionMethodInfo)
        {
            for (var i = 0; i < actionAttributes.Length; i++)
            {
                var actionAttr = actionAttributes[i];
                if (!actionAttr.GetType().ToString().Equals("System.Web.Mvc.ActionNameAttribute")) continue;

                var namePropertyInfo = actionAttr.GetType().GetProperty("Name");
                if (namePropertyInfo?.GetValue(actionAttr) is string name)
                {
                    return name;
                }
            }

            return actionMethodInfo.Name;
        }

        /// <summary>
        /// Maps the full type names of the MVC verb attributes to HTTP method strings. Attributes
        /// not listed here do not affect the verb.
        /// </summary>
        private static readonly Dictionary<string, string> MvcAttributes = new Dictionary<string, string>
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
        /// The first listed attribute in array order decides the verb; for example, [HttpPost]
        /// gives "POST". A method with no listed attribute falls through to the default.
        /// </summary>
        private string GetActionVerb(object[] actionAttributes)
        {
            for (var i = 0; i < actionAttributes.Length; i++)
            {
                var attributeName = actionAttributes[i].GetType().ToString();

                if (!MvcAttributes.TryGetValue(attributeName, out var httpMethod))
                {
                    continue;
                }

                return httpMethod;
            }

            // "GET" is used when no recognised verb attribute is present.
            return "GET";
        }
    }
}
