/*
 * Turns resolved GraphQL middleware into route entries. Each schema is wrapped in a
 * SchemaAccessor, and its query, mutation and subscription root types are read. Each field becomes
 * a path-like string made of the type name, the field name and one segment per argument. Each
 * string is then emitted twice, as a GET and as a POST item, under the middleware's path. Any
 * accessor that cannot be bound is logged and skipped, so one bad schema or field does not stop
 * the others.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalveMex.Product.Assess.RouteCoverage.GraphQL;
using DalteNo.Logs;
using JalveMex.Reflection.GraphQL;
using NLog;
using LanlaTra.Product.Assess.RouteCoverage;

namespace JalveMex.RouteCoverage.GraphQL
{
    public class GraphQLRouteBuilder : IGraphQLRouteBuilder
    {

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(GraphQLRouteBuilder));

        /// <summary>
        /// The input is enumerated once. Results appear in query, mutation, subscription order for
        /// each middleware, in input order.
        /// </summary>
        public IEnumerable<DiscoveredRouteItem> BuildRoutes(IEnumerable<IGraphQLMiddlewareInfo> middlewareInfoList)
        {

            var discoveredRoutes = new List<DiscoveredRouteItem>();

            foreach (var graphQLMiddlewareInfo in middlewareInfoList)
            {

                var schemaAccessor = new SchemaAccessor(graphQLMiddlewareInfo.Schema);

                if (schemaAccessor.IsFullyBound == false)
                {

                    Logger.Warn($"Failed to bind {nameof(SchemaAccessor)} to type '{graphQLMiddlewareInfo.Schema.GetType()}'.");
                    continue;
                }

                // A schema with no root type for an operation gives a null accessor here, which
                // GetOperationRoutes turns into an empty list.
                IEnumerable<string> queryRoutes = GetOperationRoutes(schemaAccessor.Query);

                IEnumerable<string> mutationRoutes = GetOperationRoutes(schemaAccessor.Mutation);

                IEnumerable<string> subscriptionRoutes = GetOperationRoutes(schemaAccessor.Subscription);

                //output discovered routes
                discoveredRoutes.AddRange(GenerateRouteItems(queryRoutes, graphQLMiddlewareInfo.Path));

                discoveredRoutes.AddRange(GenerateRouteItems(mutationRoutes, graphQLMiddlewareInfo.Path));

                discoveredRoutes.AddRange(GenerateRouteItems(subscriptionRoutes, graphQLMiddlewareInfo.Path));
                
            }

            return discoveredRoutes;
        }

        /// <summary>
        /// Returns one string per bound field of the operation type. It returns an empty list when
        /// the accessor is null, unbound, or has no bound fields collection.
        /// </summary>
        private IEnumerable<string> GetOperationRoutes(ComplexGraphTypeAccessor operationAccessor)
        {

            var discoveredRoutes = new List<string>();

            if(operationAccessor == null)
            {

                return discoveredRoutes;
            }

            if(operationAccessor.IsFullyBound == false)
            {

                Logger.Warn($"Failed to bind {nameof(ComplexGraphTypeAccessor)} to type '{operationAccessor.Instance.GetType()}'.");
                return discoveredRoutes;
            }

            // Falls back to the CLR type name when the graph type has no name set.
            string complexGraphType =
                string.IsNullOrEmpty(operationAccessor.Name) ? operationAccessor.Instance.GetType().Name : operationAccessor.Name;

            var typeFieldAccessor = operationAccessor.Fields;

            if(typeFieldAccessor == null || typeFieldAccessor.IsFullyBound == false)
            {
                Logger.Warn($"Failed to bind {nameof(TypeFieldsAccessor)} to type '{typeFieldAccessor?.Instance.GetType()}'.");
                return discoveredRoutes;
            }

            foreach(var fieldInfo in typeFieldAccessor)
            {

                // An unbound field is dropped, and the other fields still produce routes.
                if(fieldInfo.IsFullyBound == false)
                {
                    Logger.Warn($"Failed to bind {nameof(FieldTypeAccessor)} to type '{fieldInfo.Instance.GetType()}'.");
                    continue;
                }

                var fieldArgumentsAccessor = fieldInfo.Arguments;

                StringBuilder argumentsNamesString = new StringBuilder();

                // argumentsNamesString is empty if fieldInfo.Arguments is null
                if(fieldArgumentsAccessor != null)
                {
                    // An unbound argument collection drops the whole field. A null collection, by
                    // contrast, keeps the field with no argument segments.
                    if (fieldArgumentsAccessor.IsFullyBound == false)
                    {
                        Logger.Warn($"Failed to bind {nameof(QueryArgumentsAccessor)} to type '{fieldArgumentsAccessor.Instance.GetType()}'.");
                        continue;
                    }

                    foreach (var fieldArgument in fieldArgumentsAccessor)
                    {
                        if (fieldArgument.IsFullyBound == false)
                        {
                            Logger.Warn($"Failed to bind {nameof(FieldTypeAccessor)} to type '{fieldInfo.GetType()}'.");
                            continue;
                        }

                        // Argument segments follow the order the accessor yields them.
                        argumentsNamesString.Append($"/{fieldArgument.Name}");
                    }
                }

                // For example, type "Query", field "user" and arguments "id" and "name" give
                // "/Query/user/id/name"; the same field with no arguments gives "/Query/user".
                discoveredRoutes.Add(string.Format("/{0}/{1}{2}", complexGraphType, fieldInfo.Name, argumentsNamesString));
            }

            if (discoveredRoutes.Count == 0)
            {

                Logger.Trace($"No routes for GraphQL operation '{complexGraphType}' found.");
            }

            return discoveredRoutes;
        }

        private IEnumerable<DiscoveredRouteItem> GenerateRouteItems(IEnumerable<string> routes, string path)
        {

            // Each route string becomes two items with the same name and path, one for GET and one
            // for POST, so three routes give six items. The deferred query runs when the caller's
            // AddRange enumerates it.
            return routes.SelectMany(i => new DiscoveredRouteItem[] {

                new DiscoveredRouteItem($"GraphQL: {i}", "GraphQL.NET", "GET", path),
                new DiscoveredRouteItem($"GraphQL: {i}", "GraphQL.NET", "POST", path)
                }
            );
        }
    }
}
