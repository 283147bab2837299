using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;

namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Wraps a <see cref="TemplateMatcher" /> so that urls can be matched against a route template
    /// independently of the request pipeline.
    /// </summary>
    public class MvcTemplateMatcherWrapper : IMvcTemplateMatcherWrapper
    {
        /// <summary>
        /// Holds the template and defaults that were fixed when the factory created this wrapper.
        /// </summary>
        private readonly TemplateMatcher _matcher;

        public MvcTemplateMatcherWrapper(TemplateMatcher matcher)
        {
            _matcher = matcher;
        }

        /// <summary>
        /// Filled values are written into the caller's dictionary, which must not be null.
        /// </summary>
        public bool TryMatch(string path, RouteValueDictionary values)
        {
            return _matcher.TryMatch(new PathString(path), values);
        }
    }
}
