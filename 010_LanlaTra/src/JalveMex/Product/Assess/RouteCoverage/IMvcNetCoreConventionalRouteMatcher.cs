using Microsoft.AspNetCore.Routing;

namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Abstracts all route matching tasks that mirror or depend on methods contained within the
    /// Microsoft.AspNetCore.Routing.TemplateMatcher class.
    /// </summary>
    public interface IMvcNetCoreConventionalRouteMatcher
    {
        /// <summary>
        /// A normalized string version of a given route template. May contain corrections if given
        /// and invalid route template.
        /// </summary>
        string NormalizedTemplateString { get; }

        /// <summary>
        /// Returns a boolean indicating if the given URL matches the current conventional route.
        /// </summary>
        /// <param name="url">A URL, typically given by the current HttpRequest.</param>
        /// <param name="routeValues">An initially empty dictionary that can be used to return found
        /// route values.</param>
        /// <returns></returns>
        bool TryMatch(string url, RouteValueDictionary routeValues);
    }
}
