/*
 * Turns an Azure Functions metadata array, reached through reflection accessors, into function
 * data records for route coverage. Extract wraps each array item in a FunctionMetadataAccessor. It
 * skips items that are null or whose accessor or trigger binding is not fully bound, and logs each
 * skip at debug level. Service Bus and HTTP triggers become SupportedFunctionData, and any other
 * trigger becomes UnsupportedFunctionData with its type name. An unbound array gives an empty
 * result, not an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DalteNo.Logs;
using JalveMex.Framework.AzureFunctions;
using JalveMex.Reflection;
using JalveMex.Reflection.AzureFunctions;

using NLog;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// Instantiates a set of individual function data entities from an instance of <see cref="ImmutableArrayAccessor"/>.
    /// </summary>
    public class FunctionDataExtractor : IFunctionDataExtractor
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(FunctionDataExtractor));

        /// <summary>
        /// Instantiates a set of individual function data entities from an instance of <see cref="ImmutableArrayAccessor"/>
        /// </summary>
        /// <param name="functionMetadataArray">The Azure Functions metadata array to extract data from.</param>
        /// <returns>A set of individual function data entities.</returns>
        public IFunctionData[] Extract(ImmutableArrayAccessor functionMetadataArray)
        {
            // An unusable array returns an empty array rather than null, so callers can always
            // iterate the result.
            if (!functionMetadataArray.IsFullyBound)
            {
                Logger.Debug("ImmutableArrayAccessor was not fully bound.");
                return Array.Empty<IFunctionData>();
            }

            var functionDataEntities = new List<IFunctionData>();

            for (var index = 0; index < functionMetadataArray.Length; index++)
            {
                var item = functionMetadataArray.ItemRef(index);
                if (item is null)
                {
                    Logger.Debug("Function metadata was null - skipping this item.");
                    continue;
                }

                var functionMetadataAccessor = new FunctionMetadataAccessor(item);
                if (!functionMetadataAccessor.IsFullyBound)
                {
                    Logger.Debug($"{nameof(FunctionMetadataAccessor)} was not fully bound - instance type: {item.GetType()}");
                    continue;
                }

                if (!functionMetadataAccessor.Trigger.IsFullyBound)
                {
                    Logger.Debug($"{nameof(BindingMetadataAccessor)} was not fully bound - instance type: {functionMetadataAccessor.Instance.GetType()}");
                    continue;
                }

                // Trigger types are compared ignoring case, so "ServiceBusTrigger" and
                // "servicebustrigger" both match.
                if (string.Equals(functionMetadataAccessor.Trigger.Type, "serviceBusTrigger", StringComparison.OrdinalIgnoreCase))
                {
                    // A Service Bus function has no HTTP route, so its entry point serves as the
                    // route. The pseudo-method "SERVICEBUS" lets it share the same shape as HTTP
                    // functions.
                    var serviceBusMetaData = new SupportedFunctionData()
                    {
                        Name = functionMetadataAccessor.Name,
                        AzureFunctionsTriggerType = AzureFunctionsTriggerType.ServiceBus,
                        Route = functionMetadataAccessor.EntryPoint,
                        HttpMethods = new string[]
                        {
                            "SERVICEBUS"
                        }
                    };

                    functionDataEntities.Add(serviceBusMetaData);
                }
                else if (string.Equals(functionMetadataAccessor.Trigger.Type, "httpTrigger", StringComparison.OrdinalIgnoreCase))
                {
                    // The route comes from the raw binding JSON. A missing "route" key gives null
                    // through the null-conditional operator.
                    var route = functionMetadataAccessor.Trigger.Raw.GetValue("route")?.ToString();

                    // Notes:
                    // (1) An empty route is allowed, both explicitly (e.g. "route": "") and implicitly (not included in the JSON object)
                    // (2) An empty route implicitly sets the name of the function to be the route
                    // (3) Route parameters are valid, e.g. "route": "/api/items/{id}"
                    var modifiedRoute = string.IsNullOrEmpty(route) ? functionMetadataAccessor.Name : route;

                    var methods = functionMetadataAccessor.Trigger.Raw.GetValue("methods")?.ToString();
                    // With no "methods" key, only GET is assumed. Otherwise the JSON array text is
                    // flattened and split. For example, "[\n \"get\",\n \"post\"\n]" loses its
                    // brackets, line breaks and quotes, then splits on commas, and is upper-cased
                    // and trimmed into "GET" and "POST".
                    var supportedMethods = methods is null
                        ? new[]
                        {
                            "GET"
                        }
                        : methods.Replace("[", "")
                            .Replace("]", "")
                            .Replace("\r", "")
                            .Replace("\n", "")
                            .Replace("\"", "")
                            .Split(',')
                            .Select(i => i.ToUpperInvariant().Trim())
                            .ToArray();

                    var supportedFunctionData = new SupportedFunctionData()
                    {
                        Name = functionMetadataAccessor.Name,
                        AzureFunctionsTriggerType = AzureFunctionsTriggerType.Http,
                        Route = modifiedRoute,
                        HttpMethods = supportedMethods
                    };

                    functionDataEntities.Add(supportedFunctionData);
                }
                else
                {
                    // A function with any other trigger is still recorded by name, so it can be
                    // reported instead of silently dropped.
                    var unsupportedFunctionData = new UnsupportedFunctionData()
                    {
                        Name = functionMetadataAccessor.Name,
                        TriggerTypeName = functionMetadataAccessor.Trigger.Type
                    };

                    functionDataEntities.Add(unsupportedFunctionData);
                }
            }

            return functionDataEntities.ToArray();
        }
    }
}
