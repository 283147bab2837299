/*
 * Declares producing a URL string for a PotentialRoute, given a list of RoutePattern values.
 */
using System.Collections.Generic;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc
{
    public interface IMvcUrlPredictor
    {
        string PredictUrlForConventionalRoute(PotentialRoute potentialRoute, List<RoutePattern> routePatterns);
    }
}
