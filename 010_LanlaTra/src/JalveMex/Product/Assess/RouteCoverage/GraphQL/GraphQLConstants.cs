namespace JalveMex.Product.Assess.RouteCoverage.GraphQL
{
    /// <summary>
    /// Full names of the GraphQL.NET types that the reflection accessors and the middleware info
    /// provider bind to; the application's GraphQL assemblies are never referenced directly.
    /// </summary>
    public static class GraphQLConstants
    {
        public const string ISchemaTypeName = "GraphQL.Types.ISchema";
        public const string IComplexGraphTypeName = "GraphQL.Types.IComplexGraphType";
        public const string FieldTypeTypeName = "GraphQL.Types.FieldType";
        public const string QueryArgumentTypeName = "GraphQL.Types.QueryArgument";
        public const string DocumentTypeName = "GraphQL.Language.AST.Document";
        public const string OperationTypeName = "GraphQL.Language.AST.Operation";
        public const string OperationsTypeName = "GraphQL.Language.AST.Operations";
        public const string FieldAstTypeTypeName = "GraphQL.Language.AST.Field";
        public const string ArgumentTypeName = "GraphQL.Language.AST.Argument";
        public const string ArgumentsTypeName = "GraphQL.Language.AST.Arguments";
        public const string SelectionSetTypeName = "GraphQL.Language.AST.SelectionSet";
        public const string ExecutionContextTypeName = "GraphQL.Execution.ExecutionContext";
        public const string ExecutionResultTypeName = "GraphQL.ExecutionResult";

        /// <summary>
        /// Matched as a prefix, so the closed generic middleware of any schema type passes.
        /// </summary>
        public const string GraphQLHttpMiddlewareTypeName = "GraphQL.Server.Transports.AspNetCore.GraphQLHttpMiddleware";
    }
}
