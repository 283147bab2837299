/*
 * Pairs a conventional route's template, kept as a normalized string, with a matcher built from
 * the same template, so a url can be tested against that route. Both constructors do the same two
 * steps: one takes a bare template with its defaults, the other reads the parsed template and
 * defaults from a Route. TryMatch hands the url to the wrapped matcher, which fills routeValues
 * when it matches.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using System;

namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Represents an ASP.NET Core route which uses conventional routing.
    /// </summary>
    /// <remarks>
    /// See also: https://learn.microsoft.com/en-us/aspnet/core/mvc/controllers/routing#conventional-routing
    /// </remarks>
    public class MvcNetCoreConventionalRouteMatcher : IMvcNetCoreConventionalRouteMatcher
    {
        private readonly IMvcTemplateMatcherWrapper _templateMatcher;

        /// <summary>
        /// The route template this matcher was created from, normalized as string
        /// by the <see cref="IMvcRouteTemplateNormalizer"/>.
        /// </summary>
        public string NormalizedTemplateString { get; }

        public MvcNetCoreConventionalRouteMatcher(RouteTemplate routeTemplate, RouteValueDictionary routeDefaults, IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer, IMvcTemplateMatcherWrapperFactory mvcTemplateMatcherWrapperFactory)
        {
            // The normalized string leaves out optional parameters, but the matcher below still
            // uses the full template.
            NormalizedTemplateString = mvcRouteTemplateNormalizer.Normalize(routeTemplate);
            // Defaults let a url that omits a defaulted segment still match, with the default put
            // into the route values.
            _templateMatcher = mvcTemplateMatcherWrapperFactory.Create(routeTemplate, routeDefaults);
        }

        public MvcNetCoreConventionalRouteMatcher(Route route, IMvcTemplateMatcherWrapperFactory mvcTemplateMatcherWrapperFactory, IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer)
        {
            NormalizedTemplateString = mvcRouteTemplateNormalizer.Normalize(route.ParsedTemplate);
            _templateMatcher = mvcTemplateMatcherWrapperFactory.Create(route.ParsedTemplate, route.Defaults);
        }

        public bool TryMatch(string url, RouteValueDictionary routeValues)
        {
            return _templateMatcher.TryMatch(new PathString(url), routeValues);
        }
    }
}
