using JalveMex.Framework;

namespace JalveMex.Product.Assess.RouteCoverage.GraphQL
{
    /// <summary>
    /// Locate GraphQL middleware in an ASP.NET Core application and return IGraphQLMiddlewareInfo
    /// instances that describe those middleware.
    /// </summary>
    public interface IGraphQLMiddlewareInfoProvider
    {
        /// <summary>
        /// Returns one entry for each GraphQL middleware found in the application being built.
        /// </summary>
        IGraphQLMiddlewareInfo[] GetGraphQLInfo(IApplicationBuildContext context);
    }
}
