/*
 * Predicts the URL path that conventional routing would give a controller/action pair by trying
 * each route pattern in list order and returning the first one that can produce both names. A
 * pattern fits when it has a {controller} or {action} placeholder, or a string default that equals
 * the name, ignoring case. The fitting pattern's placeholders are filled in, then optional URL
 * parameters are stripped, string-constrained placeholders become "{n}", and a leading slash is
 * added.
 */
using System;
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.RouteCoverage
{
    public class MvcUrlPredictor : IMvcUrlPredictor
    {
        private const string _stringTypeName = "System.String";

        public string PredictUrlForConventionalRoute(PotentialRoute potentialRoute, List<RoutePattern> routePatterns)
        {
            // Every occurrence of "Controller" is removed, not only a suffix: "HomeController"
            // becomes "Home".
            string controller = potentialRoute.Controller
                .Replace("Controller", "");
            string action = potentialRoute.Action;

            foreach (RoutePattern routePattern in routePatterns)
            {
                var hasActionInRoute = routePattern.Url.IndexOf("{action}", StringComparison.OrdinalIgnoreCase) >= 0;

                var hasControllerInRoute = routePattern.Url.IndexOf("{controller}", StringComparison.OrdinalIgnoreCase) >= 0;

                var hasControllerDefault = routePattern.Defaults.ContainsKey("controller");
                var controllerDefault = hasControllerDefault ? routePattern.Defaults["controller"] : null;

                bool hasActionDefault = routePattern.Defaults.ContainsKey("action");
                var actionDefault = hasActionDefault ? routePattern.Defaults["action"] : null;

                // A pattern without {controller} fits only a controller named by its string
                // default, e.g. "about" with default controller "Home" fits only HomeController.
                if ((!hasControllerInRoute) && (!(controllerDefault != null && controllerDefault.ObjectType == _stringTypeName && controllerDefault.Object is string controllerString && string.Compare(controllerString, controller, StringComparison.OrdinalIgnoreCase) == 0)))
                {
                    continue;
                }

                if (!hasActionInRoute && !(actionDefault != null && actionDefault.ObjectType == _stringTypeName &&
                                           actionDefault.Object is string actionString &&
                                           string.Compare(actionString, action, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    continue;
                }

                // Example: "{controller}/{action}/{id}" for HomeController.Index becomes
                // "Home/Index/{id}", then "Home/Index" once optional id is stripped, then
                // "/Home/Index".
                string toReturn = routePattern.Url;

                if (hasControllerInRoute)
                {
                    toReturn = StringUtil.Replace(toReturn, "{controller}", controller, StringComparison.OrdinalIgnoreCase);
                }

                if (hasActionInRoute)
                {
                    toReturn = StringUtil.Replace(toReturn, "{action}", action, StringComparison.OrdinalIgnoreCase);
                }

                // Optional parameters are stripped before constraints are applied, so a
                // placeholder that is both optional and constrained is already gone and never
                // becomes "{n}".
                toReturn = ReplaceOptionalParameters(toReturn, routePattern);
                toReturn = ReplaceConstraints(toReturn, routePattern);

                if (!toReturn.StartsWith("/"))
                {
                    toReturn = "/" + toReturn;
                }

                return toReturn;
            }

            // No pattern fits, so the caller receives an empty string rather than null.
            return string.Empty;
        }

        /// <summary>
        /// Removes "/{name}" for each default whose type is MVC's UrlParameter; the match needs the
        /// slash, so a placeholder at the very start of the URL stays.
        /// </summary>
        private string ReplaceOptionalParameters(string patternUrl, RoutePattern routePattern)
        {
            foreach (var kvp in routePattern.Defaults)
            {
                bool isUrlParameter = kvp.Value.ObjectType == "System.Web.Mvc.UrlParameter";
                if (!isUrlParameter)
                {
                    continue;
                }

                string parameterName = kvp.Key;

                if (patternUrl.IndexOf("/{" + parameterName + "}", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                patternUrl = StringUtil.Replace(patternUrl, "/{" + parameterName + "}", "", StringComparison.OrdinalIgnoreCase);
            }

            return patternUrl;
        }

        /// <summary>
        /// Each placeholder whose constraint is a string is replaced by the literal "{n}";
        /// constraints of any other type leave their placeholder untouched.
        /// </summary>
        private static string ReplaceConstraints(string patternUrl, RoutePattern routePattern)
        {
            foreach (var kvp in routePattern.Constraints)
            {
                bool isStringParameter = kvp.Value.ObjectType == _stringTypeName;
                if (!isStringParameter)
                {
                    continue;
                }

                string parameterName = kvp.Key;

                if (patternUrl.IndexOf("{" + parameterName + "}", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                patternUrl = StringUtil.Replace(patternUrl, "{" + parameterName + "}", "{n}", StringComparison.OrdinalIgnoreCase);
            }

            return patternUrl;
        }
    }
}
