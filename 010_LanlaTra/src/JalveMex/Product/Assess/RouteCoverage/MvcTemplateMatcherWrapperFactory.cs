/*
 * Each call builds a new TemplateMatcher from the given template and defaults and wraps it;
 * nothing is cached between calls.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
namespace JalveMex.Product.Assess.RouteCoverage
{
    public class MvcTemplateMatcherWrapperFactory : IMvcTemplateMatcherWrapperFactory
    {
        public IMvcTemplateMatcherWrapper Create(RouteTemplate routeTemplate, RouteValueDictionary defaultValues)
        {
            return new MvcTemplateMatcherWrapper(new TemplateMatcher(routeTemplate, defaultValues));
        }
    }
}
