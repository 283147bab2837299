using System;

namespace JalveMex.Product.Assess.RouteCoverage.GraphQL
{
    /// <summary>
    /// A GraphQL HTTP middleware found in the application's pipeline: its type, the path it serves
    /// and its schema.
    /// </summary>
    public class GraphQLMiddlewareInfo : IGraphQLMiddlewareInfo
    {
        public GraphQLMiddlewareInfo(Type middlewareType, string path, object schema)
        {
            MiddlewareType = middlewareType;
            Path = path;
            Schema = schema;
        }

        public Type MiddlewareType { get; }

        public string Path { get; }

        public object Schema { get; }
    }
}
