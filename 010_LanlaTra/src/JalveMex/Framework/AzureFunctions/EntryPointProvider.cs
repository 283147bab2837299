using System;
using DalteNo.Logs;
using LanlaTra.Utilities;
using LanlaTra.Utilities.Reflection.AzureFunctions;
using NLog;
using System.Collections.Concurrent;
using System.Reflection;

namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Provides Azure Functions entry point information.
    /// </summary>
    /// <seealso cref="JalveMex.Framework.AzureFunctions.IEntryPointProvider" />
    public class EntryPointProvider : IEntryPointProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("EntryPointProvider");
        
        /// <summary>
        /// Static, so the cache is shared by all provider instances for the life of the process.
        /// Keys from both GetEntryPoint overloads share the '{Type}.{Method}' form and so can hit
        /// each other's entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IEntryPoint> EntryPointCache =
            new ConcurrentDictionary<string, IEntryPoint>();

        private readonly IAzureFunctionsTypeFactory _typeFactory;

        private readonly IEntryPointFinder _entryPointFinder;

        public EntryPointProvider(IAzureFunctionsTypeFactory typeFactory, IEntryPointFinder entryPointFinder)
        {
            _typeFactory = typeFactory;
            _entryPointFinder = entryPointFinder;
        }

        public IEntryPoint GetEntryPoint(MethodInfo methodInfo)
        {
            var key = GetMethodInfoCacheKey(methodInfo);

            // Misses are not cached, so a method without an entry point is searched again on every
            // call.
            if (!EntryPointCache.TryGetValue(key, out var entryPoint))
            {
                entryPoint = _entryPointFinder.FindMethodEntryPoint(methodInfo);

                if (entryPoint == null)
                {
                    Logger.Warn($"No entry point found on method '{key}'.");

                    return entryPoint;
                }

                // Another thread may have added the same key first; the value found here is still
                // returned, and the two are equivalent.
                if (!EntryPointCache.TryAdd(key, entryPoint))
                {
                    Logger.Trace($"Failed to add entry point to cache - key: '{key}'.");
                }
            }

            return entryPoint;
        }

        private string GetMethodInfoCacheKey(MethodInfo methodInfo)
        {
            // Overloads with the same name map to one key, so the first one cached serves all of
            // them.
            return $"{methodInfo.DeclaringType}.{methodInfo.Name}";
        }

        /// <summary>
        /// Gets the corresponding <see cref="IEntryPoint"/> for a Azure Functions entry point.
        /// </summary>
        /// <param name="functionInstanceInstance">An instance of type Microsoft.Azure.WebJobs.Host.Executors.FunctionInstance.</param>
        /// <returns>An <see cref="IEntryPoint"/> if found; otherwise <c>null</c>.</returns>
        /// <exception cref="Exception">
        /// FunctionInstance was not fully bound.
        /// or
        /// Function descriptor for function instance was null.
        /// or
        /// FunctionDescriptor was not fully bound.
        /// or
        /// Function instance has a function invoker instance with unexpected number of generic type arguments.
        /// or
        /// Parameter for function invoker was null.
        /// or
        /// Function invoker type has an unexpected name.
        /// </exception>
        public IEntryPoint GetEntryPoint(object functionInstanceInstance)
        {
            var functionInstance = GetFunctionInstance(functionInstanceInstance);
            var functionDescriptor = GetFunctionDescriptor(functionInstance);

            // Cache this b/c the function descriptor and associated entry point should be the same
            // per function.
            if (!EntryPointCache.TryGetValue(functionDescriptor.Id, out var functionDescriptorEntryPoint))
            {
                // The invoker's first generic argument is the class that declares the function
                // methods.
                var functionType = GetEntryPointType(functionInstance.Invoker?.Instance);

                functionDescriptorEntryPoint = GetEntryPointOnType(functionType, functionDescriptor);
            }

            if (functionDescriptorEntryPoint == null)
            {
                Logger.Warn($"No Azure Functions entry points found for function descriptor '{functionDescriptor.Id}'.");

                return default;
            }

            return functionDescriptorEntryPoint;
        }

        /// <summary>
        /// Gets an <see cref="IFunctionInstanceAccessor"/> instance via <see cref="IAzureFunctionsTypeFactory"/>.
        /// </summary>
        /// <param name="functionInstanceInstance">An object instance of type Microsoft.Azure.WebJobs.Host.Executors.FunctionInstance.</param>
        /// <returns>The function instance accessor.</returns>
        /// <exception cref="Exception">FunctionInstance was not fully bound.</exception>
        private IFunctionInstanceAccessor GetFunctionInstance(object functionInstanceInstance)
        {
            var functionInstance = _typeFactory.CreateFunctionInstance(functionInstanceInstance);

            if (!functionInstance.IsFullyBound)
            {
                throw new Exception(
                    $"{nameof(FunctionInstanceAccessor)} was not fully bound - Type: {functionInstanceInstance.GetType()}; Properties: {Stringifier.Properties(functionInstance)}");
            }

            return functionInstance;
        }

        /// <summary>
        /// Gets a <see cref="IFunctionDescriptorAccessor"/> instance from the specified
        /// <see cref="IFunctionInstanceAccessor"/> instance.
        /// </summary>
        /// <param name="functionInstance">An instance of <see cref="IFunctionInstanceAccessor"/>.</param>
        /// <returns>The function descriptor accessor.</returns>
        /// <exception cref="Exception">
        /// Function descriptor for function instance was null.or
        /// FunctionDescriptor was not fully bound.
        /// </exception>
        private IFunctionDescriptorAccessor GetFunctionDescriptor(IFunctionInstanceAccessor functionInstance)
        {
            var functionDescriptor = functionInstance.FunctionDescriptor;

            if (functionDescriptor == null)
            {
                throw new Exception("Function descriptor for function instance was null.");
            }

            if (!functionDescriptor.IsFullyBound)
            {
                throw new Exception(
                    $"{nameof(FunctionDescriptorAccessor)} was not fully bound - Type: {functionDescriptor.Instance?.GetType()}; Properties: {Stringifier.Properties(functionDescriptor)}");
            }

            return functionDescriptor;
        }

        /// <summary>
        /// Gets the first generic type argument of the specified function invoker instance.
        /// </summary>
        /// <param name="functionInvokerInstance">An instance of the type 'Microsoft.Azure.WebJobs.Host.Executors.FunctionInvoker`2' to get the first generic type argument from.</param>
        /// <returns>The first generic type argument.</returns>
        private Type GetEntryPointType(object functionInvokerInstance)
        {
            if (functionInvokerInstance == null)
            {
                throw new Exception("Parameter for function invoker was null.");
            }

            var functionInvokerInstanceType = functionInvokerInstance.GetType();
            var functionInvokerInstanceTypeFullName = $"{functionInvokerInstanceType}";

            // The name check uses StartsWith because a closed generic type name continues with its
            // type arguments after the backtick and arity.
            if (!functionInvokerInstanceTypeFullName.StartsWith("Microsoft.Azure.WebJobs.Host.Executors.FunctionInvoker`2"))
            {
                throw new Exception($"Function invoker type has an unexpected name '{functionInvokerInstanceTypeFullName}'.");
            }

            if (functionInvokerInstanceType.GenericTypeArguments.Length != 2)
            {
                throw new Exception(
                    $"Function invoker type has an unexpected number of generic type arguments '{functionInvokerInstanceType.GenericTypeArguments.Length}'.");
            }

            // Argument 0 is taken as the declaring class; the second argument is not used here.
            return functionInvokerInstanceType.GenericTypeArguments[0];
        }

        /// <summary>
        /// Gets the corresponding <see cref="IEntryPoint"/> instance for a Azure Functions entry
        /// point.
        /// </summary>
        /// <param name="functionType">The type containing the Azure Function entry point(s).</param>
        /// <param name="functionDescriptor">An instance of <see cref="IFunctionDescriptorAccessor"/>.</param>
        /// <returns>An <see cref="IEntryPoint"/> if found; otherwise <c>null</c>.</returns>
        private IEntryPoint GetEntryPointOnType(Type functionType, IFunctionDescriptorAccessor functionDescriptor)
        {
            var entryPoints = _entryPointFinder.Find(functionType);
            IEntryPoint matchedEntryPoint = null;

            // The loop does not stop at the match so that every entry point on the type is cached,
            // which saves a reflection pass for the type's other functions.
            for (var i = 0; i < entryPoints.Length; i++)
            {
                var methodEntryPoint = entryPoints[i];

                // This is for caching.
                EntryPointCache.TryAdd(methodEntryPoint.Id, methodEntryPoint);

                Logger.Trace(
                    $"Found entry point '{methodEntryPoint.Id}' with trigger type '{methodEntryPoint.TriggerInfo.TriggerType}'.");

                if (functionDescriptor.Id != methodEntryPoint.Id)
                {
                    continue;
                }

                matchedEntryPoint = methodEntryPoint;
            }

            return matchedEntryPoint;
        }
    }
}
