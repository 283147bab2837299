using System;
using System.Collections.Generic;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public class MvcUrlBuilder : IMvcUrlBuilder
    {
        /// <summary>
        /// Builds a url from the template with a leading / by replacing each "{key}" placeholder with its route value.
        /// </summary>
        public string Build(string template, IDictionary<string, string> routeValues)
        {
            // Adds a leading slash only when it is missing, so "/a" and "a" both become "/a".
            var url = template.IndexOf('/') == 0 ? template : $"/{template}";
            foreach (var def in routeValues)
            {
                // Placeholders are matched ignoring case; catch-all "{*key}" and unmatched
                // placeholders remain as written.
                url = url.Replace("{" + def.Key + "}", def.Value, StringComparison.OrdinalIgnoreCase);
            }

            return url;
        }
    }
}
