/*
 * Builds an IMvcTemplateMatcherWrapper from a parsed RouteTemplate and its default route values,
 * keeping construction apart from matching.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public interface IMvcTemplateMatcherWrapperFactory
    {
        IMvcTemplateMatcherWrapper Create(RouteTemplate routeTemplate, RouteValueDictionary defaultValues);
    }
}
