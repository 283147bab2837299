/*
 * Decides whether a call on a Json.NET serializer (matched by the full names JsonSerializer or
 * JsonSerializerProxy) should be reported as safe from untrusted deserialization. The call's
 * target type is taken from the second argument, the serializer is bound to reflection accessors
 * built once per runtime serializer type, and the target's contract graph is walked lazily to find
 * the effective TypeNameHandling at each reachable type. The call counts as safe when every
 * reached type resolves to None or when a binder other than the default one is set. Any binding
 * failure or exception during the walk reports the call as unsafe.
 */
using System;
using System.Collections.Concurrent;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;


namespace LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class JsonNetSerializerValidator : IUntrustedDeserializationValidator
    {

        private static readonly ILogger Logger = NLogManager.CreateLogger("JsonNetSerializerValidator");

        /// <summary>
        /// A binder whose type name equals this, or a missing binder, counts as the default binder,
        /// which does not restrict the types that can be loaded.
        /// </summary>
        private const string DefaultInstanceFullName = "Newtonsoft.Json.Serialization.DefaultSerializationBinder";
        /// <summary>
        /// Numeric value of Json.NET's TypeNameHandling.None; handling values are compared as ints
        /// because they are read through reflection.
        /// </summary>
        private const int TypeNameHandlingNone = 0;
        /// <summary>
        /// The root starts with this budget and each child gets one less, so the walk stops once
        /// the budget falls below zero: levels with budgets 15 down to 0 are visited, sixteen in
        /// all.
        /// </summary>
        private const int MaxWalkDepth = 15;

        /// <summary>
        /// One accessor factory per runtime serializer type; GetOrAdd may build a factory more than
        /// once under contention, but only one is kept.
        /// </summary>
        private readonly ConcurrentDictionary<Type, JsonSerializerAccessorFactory> _jsonSerializerAccessorFactoryCache =
            new ConcurrentDictionary<Type, JsonSerializerAccessorFactory>();

        public bool CanValidate(Type thisObjectType)
        {
            // Matching is by exact full name, so a subclass with another name is not validated
            // here.
            var matchesThisObjectTypeName = thisObjectType.FullName switch
            {
                "Newtonsoft.Json.JsonSerializer" => true,
                "Newtonsoft.Json.Serialization.JsonSerializerProxy" => true,
                _ => false
            };

            return matchesThisObjectTypeName;
        }

        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            // Argument at index 1 is either a Type, which is used as is, or an object whose
            // runtime type is used; a null argument leaves targetType null.
            var targetArgument = context.ParamArray[1];
            var targetType = targetArgument as Type ?? targetArgument?.GetType();

            return IsSafe(thisObject, targetType);
        }

        public bool IsSafe(object thisObject, Type targetType)
        {
            var type = thisObject.GetType();

            // If the accessor cannot be bound to this instance, the call is reported as unsafe
            // rather than skipped.
            if (!_jsonSerializerAccessorFactoryCache.GetOrAdd(type, type => new JsonSerializerAccessorFactory(type)).TryBindAccessor(thisObject, out var jsonSerializerAccessor))
            {
                Logger.Warn($"Failed to bind '{type.FullName}' from '{type.Assembly.FullName}' for reflection. This may result in false positives.");
                return false;
            }

            return IsSafeInternal(jsonSerializerAccessor, targetType);
        }

        private bool IsSafeInternal(JsonSerializerAccessor jsonSerializerAccessor, Type targetType)
        {
            // With no target type there is no contract graph to check, so the call is judged by
            // the serializer-wide type-name handling and the binder alone.
            if (targetType == null)
            {
                // For example, handling None gives true whatever the binder is, and handling Auto
                // with a custom binder also gives true.
                return jsonSerializerAccessor.GetTypeNameHandling() == TypeNameHandlingNone || !JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);
            }

            var isSafe = false;

            try
            {
                var contractTypeNameHandlingDisabled = HasContractTypeNameHandlingDisabled(jsonSerializerAccessor, targetType);
                var isDefaultSerializationBinder = JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);

                // Either condition is enough: no contract in the graph enables type names, or a
                // non-default binder limits which types can be loaded.
                isSafe |= contractTypeNameHandlingDisabled || !isDefaultSerializationBinder;

            }
            catch (TargetInvocationException e)
            {
                Logger.Debug(e, () => "An exception occurred while invoking underlining types.");

                Logger.Warn($"Failed to render json contracts for target type '{Log.Mask(targetType)}'. This may cause false positives.");
                isSafe = false;
            }
            catch (Exception e)
            {
                Logger.Warn(e, () => $"Failed to render json contracts for target type '{Log.Mask(targetType)}'. This may cause false positives.");
                isSafe = false;
            }

            return isSafe;
        }

        private bool HasContractTypeNameHandlingDisabled(JsonSerializerAccessor jsonSerializerAccessor, Type targetType)
        {
            // Returns true only when every vertex in the target's graph resolves to None.
            var typeNameHandling = jsonSerializerAccessor.GetTypeNameHandling();

            if (typeNameHandling == null)
            {
                // A null value makes this return false, which leaves the decision to the binder
                // check.
                return false;
            }

            var contractResolver = jsonSerializerAccessor.GetContractResolver();

            if (contractResolver == null)
            {
                Logger.Debug("Failed to get contract resolver, assuming contract type name handling is disabled.");
                // Returning false here means the contract check does not count the call as safe,
                // so the binder check decides.
                return false;
            }

            var typeGraph = ResolveTypeGraph(contractResolver, targetType, typeNameHandling.Value);
            // FirstOrDefault stops the lazy walk at the first vertex whose handling is not None,
            // so the rest of the graph is never resolved.
            var result = typeGraph.FirstOrDefault(x => x.ResolvedTypeNameHandling != TypeNameHandlingNone);

            if (result != null)
            {
                if (result.ParentType != null && result.SourceJsonProperty != null)
                {
                    Logger.Debug(() => $"Type '{Log.Mask(result.TargetType.FullName)}' from '{Log.Mask(result.ParentType.FullName)}'.'{Log.Mask(result.SourceJsonProperty.GetPropertyName())}' was found to have TypeNameHandling set to effectively {result.ResolvedTypeNameHandling}.");
                }
                else
                {
                    Logger.Debug(() => $"Type '{Log.Mask(result.TargetType.FullName)}' was found to have TypeNameHandling set to effectively {result.ResolvedTypeNameHandling}.");
                }
            }

            return result == null;
        }

        /// <summary>
        /// One type reached in the walk, with the type and property it was reached through and the
        /// TypeNameHandling resolved for it.
        /// </summary>
        private record Vertex(
            Type TargetType,
            Type ParentType,
            JsonPropertyAccessor SourceJsonProperty,
            object TargetJsonContainerContract,
            int ResolvedTypeNameHandling
        );

        private IEnumerable<Vertex> ResolveTypeGraph(JsonContractResolverAccessor jsonContractResolverAccessor, Type root, int defaultTypeNameHandling)
        {
            // A fresh visited set for each root keeps separate checks from sharing state.
            foreach (var vertex in ResolveTypeGraph(jsonContractResolverAccessor, root, null, null, new HashSet<Type>(), defaultTypeNameHandling, MaxWalkDepth))
            {
                yield return vertex;
            }
        }

        private IEnumerable<Vertex> ResolveTypeGraph(
            JsonContractResolverAccessor jsonContractResolverAccessor,
            Type targetType,
            Type parentType,
            JsonPropertyAccessor sourceJsonPropertyAccessor,
            HashSet<Type> visited,
            int defaultTypeNameHandling,
            int maxDepth
        )
        {
            if (maxDepth < 0)
            {
                Logger.Warn
                (
                    $"When walking the input object graph, a maximum depth of {MaxWalkDepth} was reached. " +
                    $"To protect the application, further walking of this object has been stopped. This may introduce untrusted deserialization false negatives."
                );

                yield break;
            }

            var jsonContractResolverContractAccessor = jsonContractResolverAccessor.ResolveContract(targetType);
            // Null when the contract is not a container contract; the item handling lookup then
            // falls through.
            var jsonContainerContractAccessor = jsonContractResolverContractAccessor as JsonContainerContractAccessor;

            // Precedence is property TypeNameHandling, then the container's item handling, then
            // the property's item handling, and finally the serializer-wide value. A
            // property-level setting therefore overrides everything beneath it, except for
            // collection and dictionary items, where the owning property's own setting is skipped.
            var isContainerItem = parentType != null && jsonContractResolverAccessor.ResolveContract(parentType) is JsonArrayContractAccessor or JsonDictionaryContractAccessor;
            // Example: for the item type of a List property, the property's own TypeNameHandling
            // is skipped; if the item's container contract and the property's ItemTypeNameHandling
            // are both null, the serializer-wide value is used.
            var typeNameHandling = (isContainerItem ? null : sourceJsonPropertyAccessor?.GetTypeNameHandling()) ?? jsonContainerContractAccessor?.GetItemTypeNameHandling() ?? sourceJsonPropertyAccessor?.GetItemTypeNameHandling() ?? defaultTypeNameHandling;

            // The vertex is yielded before the visited check, so a type reached again through
            // another property still has its handling judged for that path.
            yield return new Vertex(targetType, parentType, sourceJsonPropertyAccessor, jsonContainerContractAccessor, typeNameHandling);

            if (visited.Contains(targetType))
            {
                // Already walked types are not expanded again, which stops cycles and repeated
                // subtrees.
                yield break;
            }

            visited.Add(targetType);

            if (jsonContractResolverContractAccessor is JsonObjectContractAccessor jsonObjectContractAccessor)
            {
                foreach (var jsonPropertyAccessor in jsonObjectContractAccessor.GetProperties())
                {
                    // Creator parameters are not represented as JsonProperty in JsonObjectContract. However, JsonProperty maintains a reference to the source of the creator parameter value.
                    var backingJsonPropertyAccessor = jsonObjectContractAccessor.CreatorParametersGetClosestMatchProperty(jsonPropertyAccessor.GetPropertyName()) ?? jsonPropertyAccessor;

                    // Each property's type becomes a child whose parent is the current type, with
                    // one less depth.
                    foreach (var vertex in ResolveTypeGraph(jsonContractResolverAccessor, jsonPropertyAccessor.GetPropertyType(), targetType, backingJsonPropertyAccessor, visited, defaultTypeNameHandling, maxDepth - 1))
                    {
                        yield return vertex;
                    }
                }
            }

            if (jsonContractResolverContractAccessor is JsonArrayContractAccessor jsonArrayContractAccessor)
            {
                var collectionItemType = jsonArrayContractAccessor.GetCollectionItemType();

                if (collectionItemType != null)
                {
                    // Items carry the collection's source property, so its ItemTypeNameHandling
                    // can apply while its own TypeNameHandling is skipped because the parent is an
                    // array contract.
                    foreach (var vertex in ResolveTypeGraph(jsonContractResolverAccessor, collectionItemType, targetType, sourceJsonPropertyAccessor, visited, defaultTypeNameHandling, maxDepth - 1))
                    {
                        yield return vertex;
                    }
                }
            }

            if (jsonContractResolverContractAccessor is JsonDictionaryContractAccessor jsonDictionaryContractAccessor)
            {
                var dictionaryKeyType = jsonDictionaryContractAccessor.GetDictionaryKeyType();

                if (dictionaryKeyType != null)
                {
                    // Keys and values are both walked, each with the dictionary as parent.
                    foreach (var vertex in ResolveTypeGraph(jsonContractResolverAccessor, dictionaryKeyType, targetType, sourceJsonPropertyAccessor, visited, defaultTypeNameHandling, maxDepth - 1))
                    {
                        yield return vertex;
                    }
                }

                var dictionaryValueType = jsonDictionaryContractAccessor.GetDictionaryValueType();

                if (dictionaryValueType != null)
                {
                    foreach (var vertex in ResolveTypeGraph(jsonContractResolverAccessor, dictionaryValueType, targetType, sourceJsonPropertyAccessor, visited, defaultTypeNameHandling, maxDepth - 1))
                    {
                        yield return vertex;
                    }
                }
            }
        }

        private bool JsonSerializerUsesDefaultBinder(JsonSerializerAccessor jsonSerializerAccessor)
        {
            // The newer SerializationBinder takes precedence over the legacy Binder; if neither is
            // set the name is null.
            var currentBinderTypeName = jsonSerializerAccessor.GetSerializationBinder()?.GetType().FullName ?? jsonSerializerAccessor.GetBinder()?.GetType().FullName;
            // A null name counts as default, so a serializer without any binder is treated as
            // unrestricted.
            var usesDefaultBinder = currentBinderTypeName == DefaultInstanceFullName || currentBinderTypeName == null;

            if (!usesDefaultBinder)
            {
                Logger.Debug(() => $"A non-default binder '{Log.Mask(currentBinderTypeName)}' was detected, will assume protections are enabled.");
            }

            return usesDefaultBinder;
        }

    }

}
