/*
 * Predicts the URLs through which one controller action can be reached under each given route
 * pattern and collects them in Urls. For each pattern it lower-cases the names and template, drops
 * optional parameters and turns string-constrained placeholders into {n}. It records the template
 * when it literally names the controller and action, records it again with {controller} and
 * {action} filled in, and records "/" when the defaults point at this action.
 */
using System.Linq;
using System.Collections.Generic;

namespace EvraRel.RouteCoverage
{
    public static class UrlPredictor
    {
        /// <summary>
        /// Rebuilt by every PredictUrlsForRoute call, so it holds only the latest route's URLs;
        /// each entry starts with "/" and appears once.
        /// </summary>
        public static List<string> Urls { get; set; }

        public static void PredictUrlsForRoute(PotentialRoute potentialRoute, List<RoutePattern> routePatterns)
        {
            Urls = new List<string>();

            for (var i = 0; i < routePatterns.Count; i++)
            {
                var potentialRoutePattern = routePatterns[i];

                var controller = potentialRoute.Controller.ToLower();
                var action = potentialRoute.Action.ToLower();
                var url = potentialRoutePattern.Url.ToLower();

                // Runs after lower-casing, so "HomeController" becomes "home"; every occurrence of
                // the word is removed, not just a suffix.
                if (controller.Contains("controller"))
                {
                    controller = controller.Replace("controller", "");
                }

                // remove params with defaults
                foreach (var item in potentialRoutePattern.Defaults)
                {
                    // Only defaults marked as optional parameters (MVC UrlParameter or Web API
                    // RouteParameter) are stripped, and only in "/{key}" form, so a placeholder at
                    // the very start of the template stays.
                    if (item.Value.ObjectType != "System.Web.Mvc.UrlParameter" &&
                        item.Value.ObjectType != "System.Web.Http.RouteParameter")
                    {
                        continue;
                    }
                    var key = item.Key.ToLower();
                    if (url.Contains("/{" + key + "}"))
                    {
                        url = url.Replace("/{" + key + "}", "");
                    }
                }

                // replace string-constrained params with {n}
                url = ReplaceExpectedParamsWthoutConstraints(url, potentialRoutePattern.Constraints);

                AddRouteUrlIfItsControllerActionWasDetected(url, controller, action);
                // Example: "{controller}/{action}/{id}" with optional id and route Home/Index is
                // reduced to "{controller}/{action}", fails the literal check above, then is
                // filled in and recorded as "/home/index".
                url = ReplaceControllerActionPlaceholders(url, controller, action);

                // A route that defaults to this controller and action is also reachable at the
                // root, so "/" is listed for it.
                AddRouteUrlWithDefaultParamsViaSlashRoot(string.Empty, controller, action, potentialRoutePattern.Defaults);
            }
        }

        private static void AddRouteUrlIfItsControllerActionWasDetected(string url, string controller, string action)
        {
            var segments = url.Split("/".ToCharArray());
            // Needs at least two segments, the first equal to the controller and the second to the
            // action; "home/index/{n}" is recorded as "/home/index/{n}".
            if (segments.Length <= 1)
            {
                return;
            }
            if (segments[0] != controller)
            {
                return;
            }
            if (segments[1] == action)
            {
                AddUrl(url);
            }
        }

        private static string ReplaceExpectedParamsWthoutConstraints(string url, Dictionary<string, RoutePatternDictItem> constraints)
        {
            foreach (var item in constraints)
            {
                // Constraints whose value is not a string leave their placeholder unchanged.
                if (item.Value.ObjectType != "System.String")
                {
                    continue;
                }
                var key = item.Key.ToLower();
                if (url.Contains("{" + key + "}"))
                {
                    url = url.Replace("{" + key + "}", "{n}");
                }
            }
            return url;
        }

        private static void AddRouteUrlWithDefaultParamsViaSlashRoot(string url, string controller, string action, Dictionary<string, RoutePatternDictItem> defaults)
        {
            var controllerMatches = false;
            var actionMatches = false;

            // Defaults are lower-cased before comparing against the lower-cased controller and action.
            if (defaults.ContainsKey("controller") && defaults["controller"].ObjectType == "System.String")
            {
                var defaultController = (string)defaults["controller"].Object;
                if (controller == defaultController.ToLower())
                {
                    controllerMatches = true;
                }
            }

            if (defaults.ContainsKey("action") && defaults["action"].ObjectType == "System.String")
            {
                var defaultAction = (string)defaults["action"].Object;
                if (action == defaultAction.ToLower())
                {
                    actionMatches = true;
                }
            }

            // Called with an empty url, so a match records "/"; both defaults must be strings
            // equal to this route's names after lower-casing.
            if (controllerMatches & actionMatches)
            {
                AddUrl(url);
            }
        }

        private static string ReplaceControllerActionPlaceholders(string url, string controller, string action)
        {
            var replaced = false;
            if (url.Contains("{controller}"))
            {
                url = url.Replace("{controller}", controller);
                replaced = true;
            }
            if (url.Contains("{action}"))
            {
                url = url.Replace("{action}", action);
                replaced = true;
            }
            if (replaced)
            {
                AddUrl(url);
            }
            return url;
        }

        private static void AddUrl(string url)
        {
            // The leading "/" is added here, so callers pass templates without one; duplicates
            // across patterns are skipped.
            if (!Urls.Contains("/" + url))
            {
                Urls.Add("/" + url);
            }
        }
    }
}
