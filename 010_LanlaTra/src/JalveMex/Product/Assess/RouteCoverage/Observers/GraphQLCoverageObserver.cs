/*
 * Records which GraphQL operations and top-level fields a request executed, as route signatures
 * attached to the current request's activity. ObserveRoute reads the first parameter of the
 * dataflow context as the execution context and the return object as the execution result.
 * Reflection accessors then pull out the schema query name, operations, selections and arguments.
 * CreateRouteObservations lazily yields one signature per bound top-level selection, and each is
 * stored as supplemental data. The enabled flag is computed at construction and recomputed on
 * every configuration change event, and Dispose unsubscribes from that event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra;
using LanlaTra.Sensors.Model;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Reflection.GraphQL;
using NLog;

namespace JalveMex.Product.Assess.RouteCoverage.Observers
{
    public class GraphQLCoverageObserver : IObserveRoute, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("GraphQLCoverageObserver");

        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// Not readonly because OnConfigChanged overwrites it whenever the configuration raises
        /// ConfigChanged.
        /// </summary>
        private bool _enabled;
        private readonly IConfiguration _config;

        public GraphQLCoverageObserver(IConfiguration config, IThreadDataContainer threadDataContainer)
        {
            _config = config;
            _enabled = DetermineEnabled();
            _config.ConfigChanged += OnConfigChanged;
            _threadDataContainer = threadDataContainer;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            _enabled = DetermineEnabled();
        }

        private bool DetermineEnabled() => RouteCoverageUtils.IsEnabled(_config);

        /// <summary>
        /// Returns without doing anything when coverage is disabled or the current thread has no
        /// request activity.
        /// </summary>
        public void ObserveRoute(DataflowContext context)
        {
            if (!_enabled)
            {
                return;
            }

            // Without a request activity there is nowhere to attach the signatures, so the GraphQL
            // objects are not inspected at all.
            var requestActivity = _threadDataContainer.ThreadData.RequestActivity;
            if (requestActivity == null)
            {
                return;
            }

            // The try also covers the foreach below, because CreateRouteObservations is an
            // iterator whose body only runs during enumeration, so its exceptions are logged as
            // warnings here instead of reaching the instrumented call.
            try
            {
                if (context.ParamArray == null || context.ParamArray.Length < 1)
                {
                    Logger.Trace($"ParamArray.Length = {context.ParamArray?.Length.ToString() ?? "<null>"} (Expected length = 1 or more)");
                    return;
                }

                var executionContext = new ExecutionContextAccessor(context.ParamArray[0]);
                if (!executionContext.IsFullyBound)
                {
                    Logger.Trace($"ExecutionContextAccessor is not fully bound for {context.ParamArray[0]?.GetType().FullName ?? "<null>"}");
                    return;
                }

                var schema = executionContext.Schema;
                if (schema == null || !schema.IsFullyBound)
                {
                    Logger.Trace($"SchemaAccessor is null or not fully bound for {executionContext.Schema?.Instance?.GetType().FullName ?? "<null>"}");
                    return;
                }

                var query = executionContext.Schema.Query;
                // Uses the query type's CLR type name when Name is null or empty; if the query
                // accessor itself is null, schemaQueryName ends up null.
                string schemaQueryName = String.IsNullOrEmpty(query?.Name) ? query?.Instance?.GetType()?.Name : query.Name;

                foreach (var (observedQuery, signature) in CreateRouteObservations(context.ReturnObject, schemaQueryName))
                {
                    // Called once per yielded signature, each time under the same
                    // ObservedRouteSignature key.
                    requestActivity.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, signature);
                    Logger.Trace(() => $"Coverage - Observed '{signature}' from GraphQL Query '{observedQuery}'");
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error performing GraphQL Route Observation");
            }
        }

        /// <summary>
        /// A named operation "GetUser" selecting "user(id: 1)" yields "GraphQL: /GetUser/user/id";
        /// an anonymous operation uses the schema query name instead, for example "GraphQL:
        /// /Query/user/id".
        /// </summary>
        private static IEnumerable<(string Query, string Route)> CreateRouteObservations(object returnObject, string schemaQueryName)
        {
            var executionResult = new ExecutionResultAccessor(returnObject);
            if (!executionResult.IsFullyBound)
            {
                Logger.Trace($"ExecutionResultAccessor is not fully bound for {returnObject?.GetType().FullName ?? "<null>"}");
                yield break;
            }

            // A null Executed is treated as executed; only an explicit false stops the
            // observation.
            if (executionResult.Executed != null && executionResult.Executed.Value != true)
            {
                Logger.Trace($"{nameof(ExecutionResultAccessor)}.Executed is {executionResult.Executed}");
                yield break;
            }

            // Any non-null Errors value, even one with no entries, suppresses every signature for
            // this result.
            if (executionResult.Errors != null)
            {
                Logger.Trace("ExecutionResultAccessor.Errors is non-null");
                yield break;
            }

            var document = executionResult.Document;
            if (document == null || !document.IsFullyBound)
            {
                Logger.Trace($"OperationAccessor: IsFullyBound: {document?.IsFullyBound.ToString() ?? "<null>"}");
                yield break;
            }

            // Null Operations, or a null selection set below, is treated as empty, so nothing is
            // yielded for it.
            foreach (var operation in document.Operations ?? Enumerable.Empty<OperationAccessor>())
            {
                if (operation == null || !operation.IsFullyBound)
                {
                    Logger.Trace($"OperationAccessor: IsFullyBound: {operation?.IsFullyBound.ToString() ?? "<null>"}");
                    continue;
                }

                foreach (var selection in operation.SelectionSet?.Selections ?? Enumerable.Empty<FieldAccessor>())
                {
                    if (selection == null || !selection.IsFullyBound)
                    {
                        Logger.Trace($"FieldAccessor: IsFullyBound: {selection?.IsFullyBound.ToString() ?? "<null>"}");
                        continue;
                    }

                    var builder = new StringBuilder("GraphQL: ");
                    if (!String.IsNullOrWhiteSpace(operation.Name))
                    {
                        builder.Append($"/{operation.Name}");
                    }
                    else
                    {
                        builder.Append($"/{schemaQueryName}");
                    }
                    // A null selection name adds no segment, leaving only the operation or query
                    // segment before any arguments.
                    if (selection.Name != null)
                    {
                        builder.Append($"/{selection.Name}");
                    }

                    // Only argument names are appended, never their values, so calls that differ
                    // only in argument values produce the same signature; unbound arguments are
                    // skipped.
                    foreach (var argument in selection.Arguments ?? Enumerable.Empty<ArgumentAccessor>())
                    {
                        if (argument.IsFullyBound)
                        {
                            builder.Append($"/{argument.Name}");
                        }
                    }

                    // The result's Query value is paired with the signature only for the trace
                    // message in ObserveRoute.
                    yield return (executionResult.Query, builder.ToString());
                }
            }
        }

        /// <summary>
        /// Removes the handler so the configuration stops calling this observer and no longer holds
        /// a reference to it.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
