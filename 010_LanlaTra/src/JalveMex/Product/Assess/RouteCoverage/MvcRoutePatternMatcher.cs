using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Collections.Generic;

namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Checks whether a built url matches the template of a <see cref="IMvcNetCoreConventionalRouteMatcher"/>
    /// and whether every route value produced by that match agrees with the action's own route values.
    /// </summary>
    public class MvcRoutePatternMatcher : IMvcRoutePatternMatcher
    {
        /// <summary>
        /// Only values produced by the match are checked; descriptor values without a counterpart
        /// in the match don't prevent a match.
        /// </summary>
        public bool IsMatch(string url, IDictionary<string, string> routeValues, IMvcNetCoreConventionalRouteMatcher matcher)
        {
            // Starts empty so that only values produced by this match are compared.
            var defaultValues = new RouteValueDictionary();
            var rv = matcher.TryMatch(new PathString(url), defaultValues);

            // did we match?
            if (rv && DoRouteValuesMatch(defaultValues, routeValues))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Take the matched route values and ensure that each of them has a corresponding, equal key/value in the descriptor's values.
        /// </summary>
        private bool DoRouteValuesMatch(RouteValueDictionary defaultValues, IDictionary<string, string> descriptorValues)
        {
            foreach (var def in defaultValues)
            {
                // Uses the dictionary's key comparer, which ignores case for RouteValueDictionary,
                // so "home" equals "Home". A value that is missing or null never matches.
                if (!descriptorValues.TryGetValue(def.Key, out var val) || !defaultValues.Comparer.Equals(def.Value?.ToString(), val))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
