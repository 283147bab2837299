/*
 * Contract for a conventional route template that exposes its normalized form and tries to match a
 * URL into route values.
 */
using Microsoft.AspNetCore.Routing;

namespace JalveMex.RouteCoverage
{
    public interface IMvcNetCoreConventionalRouteMatcher
    {
        string NormalizedTemplateString { get; }
        bool TryMatch(string url, RouteValueDictionary routeValues);
    }
}
