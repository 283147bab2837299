/*
 * Finds the GraphQL HTTP middleware in a started application's pipeline and pairs each one with
 * the path it is mapped to and the schema object it serves. GetGraphQLInfo first checks that the
 * build context is initialized, started and bound, then goes through each registered middleware
 * component. An unbound component is read as a UseWhen delegate: the first middleware of its
 * branch is paired with the path in its predicate. A bound component is read as a use-delegate
 * whose only argument is a PathString. Matching middleware types go to
 * GenerateGraphQLMiddlewareInfo, which resolves the schema from dependency injection using the
 * type's generic arguments.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using JalveMex.Product.Assess.RouteCoverage.GraphQL;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Http;
using DalteNo.Logs;
using NLog;
using JalveMex.Framework;

namespace JalveMex.RouteCoverage.GraphQL
{
    /// <summary>
    /// Holds no mutable state beyond the three factories set in the constructor, so one instance
    /// can serve repeated calls.
    /// </summary>
    public class GraphQLMiddlewareInfoProvider : IGraphQLMiddlewareInfoProvider
    {

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(GraphQLMiddlewareInfoProvider));

        /// <summary>
        /// Each factory wraps a raw middleware delegate instance in an accessor that reports
        /// through IsFullyBound whether its reflected members were found.
        /// </summary>
        private readonly IMiddlewareComponentsAccessorFactory _middlewareComponentsAccessorFactory;

        private readonly IUseWhenDelegateAccessorFactory _useWhenDelegateAccessorFactory;

        private readonly IUseDelegateAccessorFactory _useDelegateAccessorFactory;

        public GraphQLMiddlewareInfoProvider(
            IMiddlewareComponentsAccessorFactory middlewareComponentsAccessorFactory,
            IUseWhenDelegateAccessorFactory useWhenDelegateAccessorFactory,
            IUseDelegateAccessorFactory useDelegateAccessorFactory
            )
        {

            this._middlewareComponentsAccessorFactory = middlewareComponentsAccessorFactory;
            this._useWhenDelegateAccessorFactory = useWhenDelegateAccessorFactory;
            this._useDelegateAccessorFactory = useDelegateAccessorFactory;

        }

        /// <summary>
        /// Returns null, not an empty array, when any of the three readiness checks fails. When the
        /// pipeline is readable but holds no GraphQL middleware, the result is an empty array, so
        /// callers must handle both cases.
        /// </summary>
        public IGraphQLMiddlewareInfo[] GetGraphQLInfo(IApplicationBuildContext context)
        {

            if (context.IsInitialized == false)
            {

                Logger.Debug("The IApplicationBuildContext is not initialized.");
                return null;
            }

            // The pipeline is only inspected once the application has started, as the log message
            // about the first request states.
            if (context.HasApplicationStarted == false)
            {

                Logger.Debug("The IApplicationBuildContext has not had the first request.");
                return null;
            }

            var applicationBuilderAccessor =
                context.GetMiddlewareComponentsAccessor();

            if (applicationBuilderAccessor.IsFullyBound == false)
            {

                Logger.Debug($"{typeof(MiddlewareComponentsAccessor)} could not be bound.");
                return null;
            }

            // Each Tuple consists of:
            // - Item1: The GraphQL Schema Type
            // - Item2: The Path used to invoke the middleware
            var middlewareTypes = new List<IGraphQLMiddlewareInfo>();
            foreach (var middlewareAccessor in applicationBuilderAccessor.MiddlewareComponents)
            {

                // Stays null when neither branch finds a match; the check below then skips this
                // component.
                Tuple<Type, string> schemaPathTuple = null;

                // UseGraphQL, when it encounters GraphQLHttpMiddleware, always calls:
                //       applicationBuilder.Map(path, x => x.UseMiddleware<GraphQLHttpMiddleware<schemaType>>()); as the last action
                // Map produces the following delegate:
                //       app => UseWhen(branch, predicate).Invoke(app);
                // This means app.UseWhen will be the last middleware and "app" is expected to be another instance of type ApplicationBuilder
                // In the end we need to verify that the last middleware is generic:
                if (middlewareAccessor.IsFullyBound == false)
                {

                    // Create may return null, which is why the following condition uses
                    // null-conditional access throughout.
                    var targetUseWhenMiddlewareAccessor = 
                        this._useWhenDelegateAccessorFactory.Create(middlewareAccessor.Instance);

                    // Every level down to the predicate's path must be bound and the path must be
                    // non-empty; otherwise no tuple is built for this component.
                    if (targetUseWhenMiddlewareAccessor?.IsFullyBound == true &&
                        targetUseWhenMiddlewareAccessor?.BranchBuilder?.IsFullyBound == true &&
                        targetUseWhenMiddlewareAccessor?.Predicate?.IsFullyBound == true &&
                        targetUseWhenMiddlewareAccessor?.Predicate?.Target?.IsFullyBound == true &&
                        !string.IsNullOrEmpty(targetUseWhenMiddlewareAccessor?.Predicate?.Target?.Path?.Value))
                    {

                        // Only the first middleware of the branch is used, paired with the
                        // predicate's path. A branch with no middleware gives FirstOrDefault a
                        // null result, and the component is skipped.
                        schemaPathTuple = targetUseWhenMiddlewareAccessor.BranchBuilder?.MiddlewareComponents
                            .Select(m => Tuple.Create(m.Type,
                                targetUseWhenMiddlewareAccessor
                                    ?.Predicate.Target.Path.Value.Value)).FirstOrDefault();
                    }
                }
                else
                {

                    // We found a terminator middleware directly instead of UseWhen which 
                    // generally won't happen as the Map is always called in the startup
                    // routine with a UseWhen. So grab directly from here.
                    var deletgateMiddlewareAccessor =
                        _useDelegateAccessorFactory.Create(middlewareAccessor.Instance);

                    // The delegate must carry exactly one argument, and it must be a PathString;
                    // that argument supplies the route path.
                    if (deletgateMiddlewareAccessor != null &&
                        deletgateMiddlewareAccessor.IsFullyBound &&
                        deletgateMiddlewareAccessor != null &&
                        deletgateMiddlewareAccessor.Args?.Length == 1 &&
                        deletgateMiddlewareAccessor?.Args?[0] is PathString path)
                    {

                        schemaPathTuple = Tuple.Create(deletgateMiddlewareAccessor?.Middleware, path.Value);
                    }
                }

                // Uses a prefix comparison on FullName, so any type whose full name begins with
                // the constant counts as GraphQL middleware. A type with a null FullName is
                // treated as no match.
                if (schemaPathTuple?.Item1 != null &&
                    (schemaPathTuple.Item1.FullName?.StartsWith(GraphQLConstants
                        .GraphQLHttpMiddlewareTypeName) ?? false) == true)
                {

                    // A null path is passed on as an empty string, so the info never carries a
                    // null path.
                    var middlewareInfo = this.GenerateGraphQLMiddlewareInfo(context, schemaPathTuple.Item1,
                        schemaPathTuple.Item2 ?? string.Empty);

                    // A null result means no schema could be resolved; that middleware is left out
                    // rather than failing the call.
                    if (middlewareInfo != null)
                    {

                        middlewareTypes.Add(middlewareInfo);
                    }
                }
            }

            return middlewareTypes.ToArray();
        }

        /// <summary>
        /// Tries the generic arguments in order. The first argument that implements the schema
        /// interface is resolved with GetSingle. An argument that is the interface itself is
        /// resolved with GetMany, taking the first registration. Returns null when neither yields a
        /// schema.
        /// </summary>
        private IGraphQLMiddlewareInfo GenerateGraphQLMiddlewareInfo(IApplicationBuildContext context,
            Type middlewareType, string path)
        {
            object schema = null;

            //try and find in GraphQLHttpMidleware's generic type arguments
            Type[] candidates = middlewareType.GenericTypeArguments;

            for (int i = 0; i < candidates.Length; i++)
            {
                var candidate = candidates[i];

                //attempt to get singleton from service detection
                if (candidate.GetInterface(GraphQLConstants.ISchemaTypeName) != null)
                {

                    // The loop stops after the first implementing argument even if resolution
                    // returned null, so later arguments are not tried in that case.
                    schema = context.GetSingle(candidate);
                    if (schema == null)
                        Logger.Debug($"No {candidate.FullName} service registered with DI.");
                    break;
                }
                else if (candidate.FullName == GraphQLConstants.ISchemaTypeName)
                {
                    //attempt to retrieve from DI
                    var schemas = context.GetMany(candidate).ToArray();
                    // When nothing is registered the loop goes on to the next generic argument
                    // instead of stopping.
                    if (schemas == null || schemas.Length == 0)
                        Logger.Debug($"No {GraphQLConstants.ISchemaTypeName} services registered with DI.");
                    else
                    {
                        // With two registrations, for example, the first one returned by GetMany
                        // is used and a debug message names its type.
                        schema = schemas[0];
                        if (schemas.Length > 1)
                            Logger.Debug(
                                $"Multiple {GraphQLConstants.ISchemaTypeName} services registered with DI. Defaulting to '{schemas[0].GetType().FullName}'.");
                        break;
                    }
                }
            }
            if (schema == null)
            {
                Logger.Debug(
                    $"Could not find {GraphQLConstants.ISchemaTypeName} implementer type for {GraphQLConstants.GraphQLHttpMiddlewareTypeName} '{middlewareType.FullName}' generic type arguments.");
                return null;
            }

            Logger.Trace($"Found GraphQL middleware - middleware type: '{middlewareType}'; schema type: '{schema?.GetType()?.ToString() ?? "null"
                            }'; path: '{path
                            }'");

            // The middleware type, path and schema object are kept together for the route builder.
            return new GraphQLMiddlewareInfo(middlewareType, path, schema);
        }
    }
}
