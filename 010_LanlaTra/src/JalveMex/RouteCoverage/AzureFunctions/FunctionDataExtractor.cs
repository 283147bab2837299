/*
 * Turns an array of Azure Functions metadata objects, reached through reflection accessors, into
 * FunctionData records for route coverage. An item is skipped when it is null, when its accessor
 * or trigger accessor is not fully bound, or when its trigger type is not httpTrigger (compared
 * case-insensitively). Each remaining item yields a name, a route and a list of uppercase HTTP
 * methods. An unbound array yields an empty array.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DalteNo.Logs;
using JalveMex.Reflection;
using JalveMex.Reflection.AzureFunctions;

namespace JalveMex.RouteCoverage.AzureFunctions
{
    public class FunctionDataExtractor : IFunctionDataExtractor
    {
        private static readonly NLog.ILogger Logger = 
            NLogManager.CreateLogger("FunctionDataExtractor");

        public FunctionData[] Extract(ImmutableArrayAccessor functionMetadataArray)
        {
            if (functionMetadataArray.IsFullyBound)
            {
                var functionDataList = new List<FunctionData>();

                for (var i = 0; i < functionMetadataArray.Length; i++)
                {
                    var functionMetadataRef = functionMetadataArray.ItemRef(i);

                    if (functionMetadataRef == null)
                    {
                        Logger.Debug("Function metadata was null - skipping this item.");
                        continue;
                    }

                    var functionMetadata = new FunctionMetadataAccessor(functionMetadataRef);

                    if (!functionMetadata.IsFullyBound)
                    {
                        Logger.Debug($"FunctionMetadataAccessor was not fully bound - instance type: {functionMetadataRef.GetType()}");
                        continue;
                    }
                    
                    if (!functionMetadata.Trigger.IsFullyBound)
                    {
                        Logger.Debug($"BindingMetadataAccessor was not fully bound - instance type: {functionMetadata.Instance.GetType()}");
                        continue;
                    }
                    
                    if (!string.Equals(functionMetadata.Trigger.Type, "httpTrigger", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The route falls back to the function name when the trigger's route value is
                    // absent or empty; for example, a function named Orders with no route gets the
                    // route Orders.
                    var route = functionMetadata.Trigger.Raw.GetValue("route")?.ToString();
                    var routeToUse = string.IsNullOrEmpty(route) ? functionMetadata.Name : route;
                    // The methods value is handled as text. For a JSON array printed as [ "get",
                    // "post" ] across lines, the brackets, newlines and quotes are stripped, and
                    // the rest is split on commas and trimmed, giving GET and POST. An absent
                    // value gives GET only.
                    var methods = functionMetadata.Trigger.Raw.GetValue("methods")?.ToString();
                    
                    // default to GET if methods is not specified
                    var methodsToUse = methods == null
                        ? new[] {"GET"}
                        : methods.Replace("[", "")
                            .Replace("]", "")
                            .Replace("\r", "")
                            .Replace("\n", "")
                            .Replace("\"", "")
                            .Split(',')
                            .Select(method => method.ToUpperInvariant().Trim())
                            .ToArray();

                    // Name is stored apart from Route, so a function with a custom route still
                    // carries its own name.
                    var functionData = new FunctionData
                    {
                        Name = functionMetadata.Name,
                        Route = routeToUse,
                        HttpMethods = methodsToUse
                    };
                    
                    functionDataList.Add(functionData);
                }
                
                return functionDataList.ToArray();
            }

            Logger.Debug("ImmutableArrayAccessor was not fully bound.");
            return Array.Empty<FunctionData>();
        }
    }
}
