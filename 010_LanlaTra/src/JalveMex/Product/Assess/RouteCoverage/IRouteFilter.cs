namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// A route that EndpointRouteMapper leaves out of the discovered routes when any registered
    /// filter matches it.
    /// </summary>
    public interface IRouteFilter
    {
        /// <summary>
        /// True when the route at this location (the handler's type or method) and url is to be
        /// left out.
        /// </summary>
        bool MatchesFilter(string location, string url);
    }
}
