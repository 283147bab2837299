/*
 * Resolves the entry point behind a function instance object supplied by the Functions host. The
 * raw object is wrapped by the type factory, and its function descriptor must bind; the descriptor
 * Id is the lookup key in a static cache shared by all providers in the process. On a miss, the
 * class declaring the function is read from the invoker's generic type, every entry point on it is
 * found and cached, and the one whose Id equals the descriptor Id is returned. An unmatched
 * descriptor gives null and a warning, while wrappers that fail to bind or an unexpected invoker
 * type throw.
 */
using System;
using System.Collections.Concurrent;
using NLog;

using DalteNo.Logs;
using LanlaTra.Utilities;
using LanlaTra.Utilities.Reflection.AzureFunctions;

namespace LanlaTra.Framework.AzureFunctions
{
    public class EntryPointProvider : IEntryPointProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("EntryPointProvider");

        /// <summary>
        /// Entries are only ever added with TryAdd, so the first entry point stored for an Id stays
        /// for the life of the process and nothing is evicted.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IEntryPoint> EntryPointCache = new ConcurrentDictionary<string, IEntryPoint>();
        
        private readonly IAzureFunctionsTypeFactory _typeFactory;
        private readonly IEntryPointFinder _entryPointFinder;

        public EntryPointProvider(IAzureFunctionsTypeFactory typeFactory, IEntryPointFinder entryPointFinder)
        {
            _typeFactory = typeFactory;
            _entryPointFinder = entryPointFinder;
        }

        public IEntryPoint GetEntryPoint(object functionInstanceInstance)
        {
            IFunctionInstanceAccessor functionInstance = GetFunctionInstance(functionInstanceInstance);

            IFunctionDescriptorAccessor functionDescriptor = GetFunctionDescriptor(functionInstance);

            // Let's assume that multiple entry points (Azure Functions) exist within the same type, so although we may
            // have a cache hit, we may also have just found a different function within the same class.
            IEntryPoint entryPoint;
            // Misses are not remembered, so a descriptor with no matching entry point rescans its
            // type on every call.
            if (EntryPointCache.TryGetValue(functionDescriptor.Id, out entryPoint))
            {
                // Cached!
            }
            else
            {
                // A null invoker yields a null instance here, which GetEntryPointType rejects with
                // an exception.
                Type entryPointType = GetEntryPointType(functionInstance.Invoker?.Instance);

                entryPoint = GetEntryPointOnType(entryPointType, functionDescriptor);
            }

            if (entryPoint != null)
            {
                return entryPoint;
            }

            Logger.Warn($"No Azure Functions entry points found for function descriptor '{functionDescriptor.Id}'.");

            return null;
        }

        private IFunctionInstanceAccessor GetFunctionInstance(object functionInstanceInstance)
        {
            IFunctionInstanceAccessor functionInstance = _typeFactory.CreateFunctionInstance(functionInstanceInstance);

            switch (functionInstance)
            {
                // Thrown when the wrapper could not bind the members it needs from the host
                // object; the property dump is included for diagnosis.
                case { IsFullyBound: false }:
                    throw new Exception($"{nameof(FunctionInstanceAccessor)} was not fully bound - Type: {functionInstanceInstance.GetType()}; Properties: {Stringifier.Properties(functionInstance)}");
            }

            return functionInstance;
        }

        private IFunctionDescriptorAccessor GetFunctionDescriptor(IFunctionInstanceAccessor functionInstance)
        {
            IFunctionDescriptorAccessor functionDescriptor = functionInstance.FunctionDescriptor;

            switch (functionDescriptor)
            {
                // Null is handled first because the property pattern below does not match null.
                case null:
                    throw new Exception("Function descriptor for function instance was null.");
                case { IsFullyBound: false }:
                    throw new Exception($"{nameof(FunctionDescriptorAccessor)} was not fully bound - Type: {functionDescriptor.Instance.GetType()}; Properties: {Stringifier.Properties(functionDescriptor)}");
            }

            return functionDescriptor;
        }

        private Type GetEntryPointType(object functionInvokerInstance)
        {
            switch (functionInvokerInstance)
            {
                case null:
                    throw new Exception("Parameter for function invoker was null.");
            }

            Type type = functionInvokerInstance.GetType();

            // The switch value is unused; the guard matches on Type.ToString, which for a closed
            // generic reads like "Microsoft.Azure.WebJobs.Host.Executors.FunctionInvoker`2[A,B]",
            // so the prefix accepts any pair of type arguments.
            switch (type.FullName)
            {
                case var _ when $"{type}".StartsWith("Microsoft.Azure.WebJobs.Host.Executors.FunctionInvoker`2"):
                    break;
                default:
                    throw new Exception($"Function invoker type has an unexpected name '{type}'.");
            }

            // The function invoker generic type argument [0] is the entry point class.

            if (type.GenericTypeArguments.Length != 2)
            {
                throw new Exception($"Function invoker type has an unexpected number of generic type arguments '{type.GenericTypeArguments.Length}'.");
            }

            return type.GenericTypeArguments[0];
        }

        /// <summary>
        /// Every entry point on the type is cached, not just the requested one, so a class with
        /// functions Foo and Bar that is first resolved for Foo serves a later Bar lookup from the
        /// cache; if several share an Id, the last one is returned but the first stays cached.
        /// </summary>
        private IEntryPoint GetEntryPointOnType(Type functionType, IFunctionDescriptorAccessor functionDescriptor)
        {
            IEntryPoint[] entryPoints = _entryPointFinder.Find(functionType);

            IEntryPoint foundEntryPointForDescriptor = null;

            foreach (IEntryPoint entryPoint in entryPoints)
            {
                // Cache the found entry point - just because we've found one with the function descriptor id, doesn't mean we
                // won't find and want to cache one of the others on the same type.
                EntryPointCache.TryAdd(entryPoint.Id, entryPoint);

                Logger.Trace($"Found entry point '{entryPoint.Id}' with trigger type '{entryPoint.TriggerInfo.TriggerType}'.");

                // Ordinal, case-sensitive string comparison between the host's descriptor Id and
                // the discovered entry point Id.
                if (functionDescriptor.Id == entryPoint.Id)
                {
                    foundEntryPointForDescriptor = entryPoint;
                }
            }

            return foundEntryPointForDescriptor;
        }
    }
}
