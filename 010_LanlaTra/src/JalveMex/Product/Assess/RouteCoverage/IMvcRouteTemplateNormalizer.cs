/*
 * Converts an ASP.NET Core RouteTemplate into a normalized string form.
 */
using Microsoft.AspNetCore.Routing.Template;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public interface IMvcRouteTemplateNormalizer
    {
        string Normalize(RouteTemplate routeTemplate);
    }
}
