/*
 * Declares extracting a List of RoutePattern values from an array of assemblies.
 */
using System.Collections.Generic;
using System.Reflection;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc
{
    public interface IMvcRoutePatternParser
    {
        List<RoutePattern> GetRoutePatterns(Assembly[] assemblies);
    }
}
