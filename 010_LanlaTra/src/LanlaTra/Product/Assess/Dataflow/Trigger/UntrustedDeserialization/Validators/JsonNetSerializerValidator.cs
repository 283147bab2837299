/*
 * Decides whether a Json.NET serializer call is protected against type-name-driven
 * deserialization. The serializer is recognised by its type's full name, and a reflection accessor
 * is bound to the live instance. The call is judged safe when either every vertex of the target
 * type's contract graph resolves to a type-name handling of None, or a binder other than the
 * default one is installed. The graph is walked lazily from the target type through object
 * properties, collection items and dictionary keys and values, with one visited set for the whole
 * walk and a depth limit. A binding failure or any exception while resolving contracts yields "not
 * safe".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;
using NLog;
using ILogger = NLog.ILogger;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators
{
    public class JsonNetSerializerValidator : IUntrustedDeserializationValidator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(JsonNetSerializerValidator));

        /// <summary>
        /// Compared with the runtime full name of the installed binder; a match counts as the
        /// default binder.
        /// </summary>
        private const string DefaultInstanceFullName = "Newtonsoft.Json.Serialization.DefaultSerializationBinder";

        /// <summary>
        /// Holds one accessor factory per concrete serializer type, so the reflection lookup is
        /// shared across calls and threads; GetOrAdd may run the factory more than once in a race,
        /// but only one instance is kept.
        /// </summary>
        private readonly ConcurrentDictionary<Type, JsonSerializerAccessorFactory> _jsonSerializerAccessorFactoryCache =
            new ConcurrentDictionary<Type, JsonSerializerAccessorFactory>();

        /// <summary>
        /// Any resolved handling other than this value marks a vertex as type-name enabled.
        /// </summary>
        private const int TypeNameHandlingNone = 0;
        /// <summary>
        /// The root is walked with this value and each level below gets one less, so levels 0
        /// through 15 (16 levels) are produced before a branch is cut off.
        /// </summary>
        private const int MaxWalkDepth = 15;

        public bool CanValidate(Type thisObjectType)
        {
            // The match is on the exact full name, so other JsonSerializer subclasses are not
            // picked up here.
            switch (thisObjectType.FullName)
            {
                case "Newtonsoft.Json.JsonSerializer":
                case "Newtonsoft.Json.Serialization.JsonSerializerProxy":
                    return true;
                default:
                    return false;
            }
        }

        public bool IsSafe(object thisObject, ref DataflowContext context, ref TrackingContext tracking)
        {
            // A Type argument is used as is, any other non-null argument contributes its runtime
            // type, and a null argument leaves targetType null.
            var parameter = context.ParamArray[1];
            var targetType = parameter as Type ?? parameter?.GetType();

            return IsSafe(thisObject, targetType);
        }

        public bool IsSafe(object thisObject, Type targetType)
        {
            var thisObjectType = thisObject.GetType();

            var bound = _jsonSerializerAccessorFactoryCache
                .GetOrAdd(thisObjectType, type => new JsonSerializerAccessorFactory(type))
                .TryBindAccessor(thisObject, out var jsonSerializerAccessor);

            // An unbound serializer is reported unsafe, because none of its settings can be read.
            if (!bound)
            {
                Logger.Warn($"Failed to bind '{thisObjectType.FullName}' from '{thisObjectType.Assembly.FullName}' for reflection. This may result in false positives.");
            }

            return bound && IsSafeInternal(jsonSerializerAccessor, targetType);
        }

        private bool IsSafeInternal(JsonSerializerAccessor jsonSerializerAccessor, Type targetType)
        {
            // With no target type there is nothing to walk, so the call is judged by the
            // serializer-wide type-name handling and the binder alone.
            if (targetType == null)
            {
                // An unknown (null) serializer handling does not count as None, so only an
                // explicit None or a non-default binder makes this case safe.
                var serializerTypeNameHandling = jsonSerializerAccessor.GetTypeNameHandling();
                return (serializerTypeNameHandling.HasValue && serializerTypeNameHandling.Value == TypeNameHandlingNone)
                       || !JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);
            }

            try
            {
                // FirstOrDefault inside this call drives the lazy walk, so exceptions from
                // contract resolution are raised here and caught below.
                var hasContractTypeNameHandlingDisabled = HasContractTypeNameHandlingDisabled(jsonSerializerAccessor, targetType);

                var usesDefaultBinder = JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);

                // Both checks always run; when type-name handling is enabled somewhere in the
                // graph, only a non-default binder makes the call safe.
                return hasContractTypeNameHandlingDisabled || !usesDefaultBinder;
            }
            catch (TargetInvocationException tie)
            {
                // The inner exception goes to debug only; the warning itself carries just the
                // masked target type.
                Logger.Debug(tie, () => "An exception occurred while invoking underlining types.");

                Logger.Warn($"Failed to render json contracts for target type '{Log.Mask(targetType)}'. This may cause false positives.");

                return false;
            }
            catch (Exception e)
            {
                Logger.Warn(e,
                    () => $"Failed to render json contracts for target type '{Log.Mask(targetType)}'. This may cause false positives.");

                return false;
            }
        }

        private bool HasContractTypeNameHandlingDisabled(JsonSerializerAccessor jsonSerializerAccessor, Type targetType)
        {
            var typeNameHandling = jsonSerializerAccessor.GetTypeNameHandling();
            // Without a readable serializer-wide value there is no final fallback for the walk, so
            // the contract is not treated as disabled.
            if (!typeNameHandling.HasValue)
            {
                return false;
            }

            // When no resolver is available this also returns false, leaving the outcome to the
            // binder check.
            if (jsonSerializerAccessor.GetContractResolver() is not {} jsonContractResolverAccessor)
            {
                Logger.Debug("Failed to get contract resolver, assuming contract type name handling is disabled.");

                return false;
            }

            var typeGraph = ResolveTypeGraph(jsonContractResolverAccessor, targetType, typeNameHandling.Value);

            // FirstOrDefault stops the lazy walk at the first enabled vertex, so types further
            // along are never resolved.
            var firstResult = typeGraph.FirstOrDefault(
                x => x.ResolvedTypeNameHandling != TypeNameHandlingNone);

            if (firstResult == null)
            {
                // Reached only when every walked vertex resolved to None, for example with None on
                // the serializer and no property, item or container setting anywhere.
                return true;
            }

            // Vertices reached through a property carry both values; the root, and items of a root
            // collection or dictionary, have no source property and take the shorter message.
            if (firstResult.ParentType != null && firstResult.SourceJsonProperty != null)
            {
                Logger.Debug(() =>
                    $"Type '{Log.Mask(firstResult.TargetType.FullName)}' from '{Log.Mask(firstResult.ParentType.FullName)}'." +
                    $"'{Log.Mask(firstResult.SourceJsonProperty.GetPropertyName())}' was found to have TypeNameHandling set to effectively {firstResult.ResolvedTypeNameHandling}.");
            }
            else
            {
                Logger.Debug(() =>
                    $"Type '{Log.Mask(firstResult.TargetType.FullName)}' was found to have TypeNameHandling set to effectively {firstResult.ResolvedTypeNameHandling}.");
            }

            return false;
        }

        private IEnumerable<Vertex> ResolveTypeGraph(
            JsonContractResolverAccessor jsonContractResolverAccessor,
            Type root,
            int defaultTypeNameHandling)
        {
            // A fresh visited set per top-level call is shared by the entire walk, across sibling
            // branches as well as down each path.
            return ResolveTypeGraph(
                jsonContractResolverAccessor,
                root,
                parentType: null,
                sourceJsonPropertyAccessor: null,
                new HashSet<Type>(),
                defaultTypeNameHandling,
                MaxWalkDepth);
        }

        private IEnumerable<Vertex> ResolveTypeGraph(
            JsonContractResolverAccessor jsonContractResolverAccessor,
            Type targetType,
            Type parentType,
            JsonPropertyAccessor sourceJsonPropertyAccessor,
            HashSet<Type> visited,
            int defaultTypeNameHandling,
            int maxDepth)
        {
            // The check comes before any contract is resolved, and every branch that hits the
            // limit logs its own warning.
            if (maxDepth < 0)
            {
                Logger.Warn(
                    $"When walking the input object graph, a maximum depth of {MaxWalkDepth} was reached. " +
                    $"To protect the application, further walking of this object has been stopped. This may introduce untrusted deserialization false negatives.");

                yield break;
            }

            var targetJsonTypeContract = jsonContractResolverAccessor.ResolveContract(targetType);

            var containerContract = targetJsonTypeContract as JsonContainerContractAccessor;

            // Collection and dictionary items skip the owning property's own setting, as
            // Json.NET does.
            var isContainerItem = parentType != null && jsonContractResolverAccessor.ResolveContract(parentType) is JsonArrayContractAccessor or JsonDictionaryContractAccessor;
            // Example: for an item of a List property, the property's own TypeNameHandling is
            // dropped here, so only item-level settings or the serializer value can apply.
            var sourceTypeNameHandling = isContainerItem ? null : sourceJsonPropertyAccessor?.GetTypeNameHandling();

            // Handling settings are resolved in a fixed order: the property's own setting, then
            // the container's item setting, then the property's item setting, then the
            // serializer-wide value; the first non-null value wins.
            var itemTypeNameHandling =
                    sourceTypeNameHandling
                    ?? containerContract?.GetItemTypeNameHandling()
                    ?? sourceJsonPropertyAccessor?.GetItemTypeNameHandling()
                    ?? defaultTypeNameHandling;

            // The vertex is yielded before the visited check, so a type met again through another
            // property is still judged with that property's settings; only its children are not
            // walked twice.
            yield return new Vertex(
                targetType,
                parentType,
                sourceJsonPropertyAccessor,
                containerContract,
                itemTypeNameHandling);

            // Short circuit cyclical references.
            if (visited.Contains(targetType))
            {
                yield break;
            }
            // Because visited is not per path, a type expanded under one property is not expanded
            // again under a later sibling.
            visited.Add(targetType);

            var objectContractAccessor = targetJsonTypeContract as JsonObjectContractAccessor;

            // Get construction types.
            if (objectContractAccessor is not null)
            {
                foreach (var jsonPropertyAccessor in objectContractAccessor.GetProperties())
                {
                    // A creator parameter whose name most closely matches replaces the property as
                    // the source, so its handling settings are the ones applied; otherwise the
                    // property itself is used.
                    var unmraphedProperty =
                        objectContractAccessor.CreatorParametersGetClosestMatchProperty(jsonPropertyAccessor.GetPropertyName())
                        ?? jsonPropertyAccessor;

                    // The property's declared type becomes the child, and the current type becomes
                    // its parent.
                    foreach (var vertex in ResolveTypeGraph(
                        jsonContractResolverAccessor,
                        jsonPropertyAccessor.GetPropertyType(),
                        targetType,
                        unmraphedProperty,
                        visited,
                        defaultTypeNameHandling,
                        maxDepth-1))
                    {
                        yield return vertex;
                    }
                }
            }

            if (targetJsonTypeContract is JsonArrayContractAccessor jsonArrayContractAccessor
                && jsonArrayContractAccessor.GetCollectionItemType() is {} jsonArrayCollectionItemType)
            {
                // Items keep the owning property as source, so its ItemTypeNameHandling still
                // applies. Example: a List property with a non-None ItemTypeNameHandling is
                // already flagged at the list vertex itself, since the list's own setting and the
                // container's item setting are null and the property's item setting comes next.
                foreach (var vertex in ResolveTypeGraph(
                    jsonContractResolverAccessor,
                    jsonArrayCollectionItemType,
                    targetType,
                    sourceJsonPropertyAccessor,
                    visited,
                    defaultTypeNameHandling,
                    maxDepth-1))
                {
                    yield return vertex;
                }
            }

            if (targetJsonTypeContract is JsonDictionaryContractAccessor jsonDictionaryContractAccessor)
            {
                // Keys are walked before values, both with the owning property as source.
                if (jsonDictionaryContractAccessor.GetDictionaryKeyType() is { } keyType)
                {
                    foreach (var vertex in ResolveTypeGraph(
                        jsonContractResolverAccessor,
                        keyType,
                        targetType,
                        sourceJsonPropertyAccessor,
                        visited,
                        defaultTypeNameHandling,
                        maxDepth-1))
                    {
                        yield return vertex;
                    }
                }

                if (jsonDictionaryContractAccessor.GetDictionaryValueType() is { } valueType)
                {
                    foreach (var vertex in ResolveTypeGraph(
                        jsonContractResolverAccessor,
                        valueType,
                        targetType,
                        sourceJsonPropertyAccessor,
                        visited,
                        defaultTypeNameHandling,
                        maxDepth-1))
                    {
                        yield return vertex;
                    }
                }
            }
        }

        private bool JsonSerializerUsesDefaultBinder(JsonSerializerAccessor jsonSerializerAccessor)
        {
            // JSON.NET checks the binding first and then the binder :(.
            var currentBinderTypeName = jsonSerializerAccessor.GetSerializationBinder()?.GetType().FullName
                ?? jsonSerializerAccessor.GetBinder()?.GetType().FullName;

            // A null name means neither binder is set, which Json.NET treats as using its default
            // binder.
            bool searching = currentBinderTypeName is null || currentBinderTypeName == DefaultInstanceFullName;

            // The default is used. Also catches when both binders are null.
            if (!searching)
            {
                Logger.Debug(() => $"A non-default binder '{Log.Mask(currentBinderTypeName)}' was detected, will assume protections are enabled.");
            }

            return searching;
        }

        /// <summary>
        /// One walked type with the handling resolved for it; ParentType and SourceJsonProperty are
        /// null at the root, and the container contract is null for types that are not containers.
        /// </summary>
        private record Vertex(
            Type TargetType,
            Type ParentType,
            JsonPropertyAccessor SourceJsonProperty,
            object TargetJsonContainerContract,
            int ResolvedTypeNameHandling);
    }
}
