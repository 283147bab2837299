/*
 * Builds a URL string from a route template and string-valued route values.
 */
using System.Collections.Generic;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public interface IMvcUrlBuilder
    {
        string Build(string template, IDictionary<string, string> routeValues);
    }
}
