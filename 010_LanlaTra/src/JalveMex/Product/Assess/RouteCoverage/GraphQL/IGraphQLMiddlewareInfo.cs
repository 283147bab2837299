using System;

namespace JalveMex.Product.Assess.RouteCoverage.GraphQL
{
    /// <summary>
    /// Container for GraphQL middleware, the path provided to that middleware, and the schema associated with the middleware.
    /// </summary>
    public interface IGraphQLMiddlewareInfo
    {
        /// <summary>
        /// The middleware type for GraphQL middleware.
        /// </summary>
        Type MiddlewareType { get; }

        /// <summary>
        /// The route path for the GraphQL middleware.
        /// </summary>
        string Path { get; }

        /// <summary>
        /// A GraphQL schema object, or null.
        /// </summary>
        object Schema { get; }
    }
}
