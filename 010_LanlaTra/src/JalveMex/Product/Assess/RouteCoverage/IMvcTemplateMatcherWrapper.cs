/*
 * Reports whether a path matches a template, given a RouteValueDictionary to work with.
 */
using Microsoft.AspNetCore.Routing;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public interface IMvcTemplateMatcherWrapper
    {
        bool TryMatch(string path, RouteValueDictionary routeValues);
    }
}
