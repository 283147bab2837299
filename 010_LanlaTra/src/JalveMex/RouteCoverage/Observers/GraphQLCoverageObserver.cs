/*
 * Records GraphQL route coverage for the current request. After a GraphQL execution call,
 * ObserveRoute reads the execution context from the call's first argument and the execution result
 * from its return value, both through accessor wrappers. It then stores a route signature in the
 * request activity's supplemental data. CreateRouteObservations builds one signature per top-level
 * field of each operation, shaped like "GraphQL: /operation/field/arg". The enabled flag is
 * computed at construction and recomputed whenever the configuration raises ConfigChanged; Dispose
 * detaches that handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Reflection;
using JalveMex.Reflection.GraphQL;
using NLog;

namespace JalveMex.RouteCoverage.Observers
{
    public class GraphQLCoverageObserver :
        IObserveRoute,
        IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("GraphQLCoverageObserver");

        private readonly IRequestContext _requestContext;
        /// <summary>
        /// Not readonly because OnConfigChanged rewrites it, so toggling route coverage in
        /// configuration takes effect without recreating the observer.
        /// </summary>
        private bool _enabled;
        private readonly IConfiguration _config;

        public GraphQLCoverageObserver(IConfiguration config, IRequestContext requestContext)
        {
            _requestContext = requestContext;

            _config = config;
            _enabled = DetermineEnabled();
            // This subscription keeps the observer referenced by the configuration until Dispose
            // removes it.
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            _enabled = DetermineEnabled();
        }


        private bool DetermineEnabled() => RouteCoverageUtils.IsEnabled(_config);

        public void ObserveRoute(DataFlowContext context)
        {
            if (!_enabled) return;

            // With no current request activity there is nowhere to store a signature, so
            // observation stops before any reflection work.
            var requestActivity = _requestContext.Current?.Activity;
            if (requestActivity == null) return;

            try
            {
                // Get the ExecutionContext.
                var paramArray = context.ParamArray;
                if (paramArray is null || paramArray.Length < 1)
                {
                    Logger.Trace($"{nameof(context.ParamArray)}.Length = {paramArray?.Length.ToString() ?? "<null>"} (Expected length = 1 or more)");
                    return;
                };
                // The first argument of the observed call is expected to be the GraphQL execution
                // context; any other type leaves the accessor unbound.
                var executionContextAccessor = new ExecutionContextAccessor(paramArray[0]);
                if (!executionContextAccessor.IsFullyBound)
                {
                    Logger.Trace($"ExecutionContextAccessor is not fully bound for {context.ParamArray[0]?.GetType().FullName ?? "<null>"}");
                    return;
                }

                var schemaAccessor = executionContextAccessor.Schema;
                if (schemaAccessor is null || !schemaAccessor.IsFullyBound)
                {
                    Logger.Trace($"SchemaAccessor is null or not fully bound for {executionContextAccessor.Schema?.Instance?.GetType().FullName ?? "<null>"}");
                    return;
                }

                var queryAccessor = executionContextAccessor.Schema.Query;
                // When the schema's query type has an empty name, the runtime type name of the
                // query instance is used instead; this can still be null if the accessor or
                // instance is missing.
                var graphQLQueryName = string.IsNullOrEmpty(queryAccessor?.Name) 
                    ? queryAccessor?.Instance?.GetType()?.Name 
                    : queryAccessor.Name;

                foreach (var (query, signature)
                        in CreateRouteObservations(context.ReturnObject, graphQLQueryName))
                {

                    // The key is the same for every signature, so when one request yields several
                    // signatures, each overwrites the last and only the final one remains.
                    requestActivity.SupplementalData.AddOrUpdate(FindingProperties.ObservedRouteSignature,
                        signature,
                        (a, b) => signature);
                
                    Logger.Debug(() => $"Coverage - Detected route coverage - '{signature}' from GraphQL Query '{query}'");
                }

            }
            catch (Exception e)
            {
                // All failures are logged and swallowed, so coverage observation never throws into
                // the instrumented GraphQL call.
                Logger.Warn(e, "Error performing GraphQL Route Observation");
            }
        }

        /// <summary>
        /// This is a lazy iterator: none of these checks run until ObserveRoute's foreach starts
        /// enumerating it.
        /// </summary>
        private static IEnumerable<(string query, string signature)> CreateRouteObservations(
            object returnObject,
            string schemaQueryName)
        {
            var executionResult = new ExecutionResultAccessor(returnObject);
            if (!executionResult.IsFullyBound)
            {
                Logger.Trace($"ExecutionResultAccessor is not fully bound for {returnObject?.GetType().FullName ?? "<null>"}");
                yield break;
            }


            // Executed is nullable; both null and false mean nothing ran, so no coverage is
            // reported.
            if (executionResult.Executed is null || !executionResult.Executed.Value)
            {
                Logger.Trace($"{nameof(ExecutionResultAccessor)}.{nameof(executionResult.Executed)} is {executionResult.Executed}");
                yield break;
            }

            // Any non-null Errors value stops observation, even when it holds no entries.
            if (executionResult.Errors != null)
            {
                Logger.Trace($"{nameof(ExecutionResultAccessor)}.{nameof(executionResult.Errors)} is non-null");
                yield break;
            }

            var document = executionResult.Document;
            if (document is null || !document.IsFullyBound)
            {
                Logger.Trace($"OperationAccessor: IsFullyBound: {document?.IsFullyBound.ToString() ?? "<null>"}");
                yield break;
            }

            IEnumerable<OperationAccessor> operations = document.Operations ?? Enumerable.Empty<OperationAccessor>();
            foreach (var operation in operations)
            {
                if (operation is null || !operation.IsFullyBound)
                {
                    Logger.Trace($"OperationAccessor: IsFullyBound: {operation?.IsFullyBound.ToString() ?? "<null>"}");
                    continue;
                }



                // Only the top-level selections of each operation are walked; nested fields never
                // add to a signature.
                IEnumerable<FieldAccessor> fields = operation.SelectionSet?.Selections ?? Enumerable.Empty<FieldAccessor>();
                foreach (var field in fields)
                {
                    if (field is null || !field.IsFullyBound)
                    {
                        Logger.Trace($"FieldAccessor: IsFullyBound: {field?.IsFullyBound.ToString() ?? "<null>"}");
                        continue;
                    }


                    var signatureSb = new StringBuilder("GraphQL: ");
                    // Example: a named operation "GetUser" with field "user" and argument "id"
                    // gives "GraphQL: /GetUser/user/id". An anonymous operation falls back to the
                    // schema query name, e.g. "GraphQL: /Query/user/id".
                    if (!string.IsNullOrWhiteSpace(operation.Name))
                    {
                        signatureSb.Append($"/{operation.Name}");
                    }
                    else
                    {
                        signatureSb.Append($"/{schemaQueryName}");
                    }

                    // A null field name simply omits that segment rather than skipping the field.
                    if (!(field.Name is null))
                    {
                        signatureSb.Append($"/{field.Name}");
                    }





                    var arguments = field.Arguments ?? Enumerable.Empty<ArgumentAccessor>();
                    foreach (var argument in arguments)
                    {
                        // Only argument names are appended, never their values, so calls differing
                        // only in argument values share one signature.
                        if (argument.IsFullyBound)
                        {
                            signatureSb.Append($"/{argument.Name}");
                        }
                    }

                    // The query text is paired with the signature only so ObserveRoute can log it.
                    yield return (executionResult.Query, signatureSb.ToString());
                }
            }

            
        }
        


        /// <summary>
        /// Detaches the configuration handler so the configuration no longer references this
        /// observer.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
