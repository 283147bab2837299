/*
 * Builds a sample URL for a controller and action by taking the first route pattern in the list
 * that can reach them. A pattern qualifies when its URL has a {controller} or {action}
 * placeholder, or when a string default for that slot equals the name, ignoring case. The chosen
 * pattern's placeholders are filled in, and optional parameters are stripped. Parameters with
 * string constraints then become "{n}", and the result gets a leading slash. An empty string means
 * no pattern matched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc
{
    public class MvcUrlPredictor : IMvcUrlPredictor
    {
        /// <summary>
        /// Compared against RouteItemDictionaryValue.ObjectType, which holds the full runtime type
        /// name of a default or constraint value.
        /// </summary>
        private const string _stringTypeName = "System.String";

        /// <summary>
        /// Predicts the url for conventional route.
        /// </summary>
        /// <param name="potentialRoute">The potential route.</param>
        /// <param name="routePatterns">The route patterns.</param>
        /// <returns></returns>
        public string PredictUrlForConventionalRoute(PotentialRoute potentialRoute, List<RoutePattern> routePatterns)
        {
            // Strips every occurrence of "Controller", case-sensitively, so "HomeController"
            // becomes "Home".
            string controller = potentialRoute.Controller.Replace("Controller", "");
            string actionName = potentialRoute.Action;

            // Patterns are tried in list order and the first match is returned, so route
            // registration order decides the URL.
            foreach (RoutePattern routePattern in routePatterns)
            {
                var containsController =
                    routePattern.Url.IndexOf("{controller}", StringComparison.OrdinalIgnoreCase) >= 0;
                var containsAction = routePattern.Url.IndexOf("{action}", StringComparison.OrdinalIgnoreCase) >= 0;
                var containsControllerInDefaults = routePattern.Defaults.ContainsKey("controller");

                var controllerDefault = containsControllerInDefaults ? routePattern.Defaults["controller"] : null;
                var actionDefault = routePattern.Defaults.ContainsKey("action") ? routePattern.Defaults["action"] : null;

                // Example: a pattern "about" with default controller "Home" matches
                // "HomeController" because the default is a string equal to "Home". A non-string
                // default never matches.
                var patternControllerMatches = containsController ||
                    (controllerDefault != null &&
                     controllerDefault.ObjectType == _stringTypeName &&
                     controllerDefault.Object is string defaultController &&
                     string.Compare(defaultController, controller, StringComparison.OrdinalIgnoreCase) == 0);
                if (!patternControllerMatches) continue;

                var patternActionMatches = containsAction ||
                    (actionDefault != null &&
                     actionDefault.ObjectType == _stringTypeName &&
                     actionDefault.Object is string defaultAction &&
                     string.Compare(defaultAction, actionName, StringComparison.OrdinalIgnoreCase) == 0);
                // Both the controller and action checks must pass before the pattern is used.
                if (!patternActionMatches) continue;

                var url = routePattern.Url;
                // Example: "{controller}/{action}/{id}" with controller Home and action Index
                // becomes "Home/Index/{id}".
                if (containsController)
                {
                    url = StringUtil.Replace(url, "{controller}", controller, StringComparison.OrdinalIgnoreCase);
                }
                if (containsAction)
                {
                    url = StringUtil.Replace(url, "{action}", actionName, StringComparison.OrdinalIgnoreCase);
                }

                // Optional parameters are removed before constraints are applied. An optional
                // parameter that also has a string constraint therefore disappears rather than
                // becoming "{n}".
                url = ReplaceOptionalParameters(url, routePattern);

                url = ReplaceConstraints(url, routePattern);

                // Route URLs are stored without a leading slash, so "Home/Index" is returned as
                // "/Home/Index".
                if (!url.StartsWith("/"))
                {
                    url = "/" + url;
                }

                return url;
            }
            // Also reached when routePatterns is empty.
            return string.Empty;
        }

        /// <summary>
        /// Removes optional parameters (those whose default is System.Web.Mvc.UrlParameter) from the URL.
        /// </summary>
        /// <param name="patternUrl">The url pattern.</param>
        /// <param name="routePattern">The route pattern.</param>
        /// <returns></returns>
        [return:NotNullIfNotNull("patternUrl")]
        private string? ReplaceOptionalParameters(string? patternUrl, RoutePattern routePattern)
        {
            if (patternUrl is null) return patternUrl;
            foreach (KeyValuePair<string, RouteItemDictionaryValue> defaultParameter in routePattern.Defaults)
            {
                // Only defaults whose runtime type is System.Web.Mvc.UrlParameter count as
                // optional. Other defaults leave their placeholder in place.
                if (defaultParameter.Value.ObjectType != "System.Web.Mvc.UrlParameter") continue;
                string defaultParameterName = defaultParameter.Key;
                // remove optional arguments from route patterns, if present.
                if (patternUrl.IndexOf("/{" + defaultParameterName + "}", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    patternUrl = StringUtil.Replace(patternUrl, "/{" + defaultParameterName + "}", "",
                        StringComparison.OrdinalIgnoreCase);
                }
            }
            return patternUrl;
        }

        [return:NotNullIfNotNull("patternUrl")]
        private static string? ReplaceConstraints(string? patternUrl, RoutePattern routePattern)
        {
            if (patternUrl is null) return patternUrl;
            var constraints = routePattern.Constraints;
            foreach(KeyValuePair<string, RouteItemDictionaryValue> kvp in constraints)
            {
                // Only constraints whose value is a string are handled. Constraints of other types
                // leave their placeholder unchanged.
                if (kvp.Value.ObjectType != _stringTypeName) continue;
                var name = kvp.Key;
                if (patternUrl.IndexOf("{" + name + "}", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Example: "products/{id}" with a string constraint on id becomes
                    // "products/{n}".
                    patternUrl = StringUtil.Replace(patternUrl, "{" + name + "}", "{n}", StringComparison.OrdinalIgnoreCase);
                }
            }
            return patternUrl;
        }
    }
}
