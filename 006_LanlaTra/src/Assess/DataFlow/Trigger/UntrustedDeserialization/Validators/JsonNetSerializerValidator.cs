/*
 * Decides whether a call on a Newtonsoft.Json JsonSerializer may read embedded type names. IsSafe
 * binds the serializer's runtime type to cached accessors. IsSafeInternal then returns true when a
 * non-default binder is present or when no type reachable from the target resolves to type-name
 * handling other than none. ResolveTypeGraph walks contracts lazily and depth-first, yielding one
 * vertex per property edge, and HasContractTypeNameHandlingDisabled stops at the first vertex with
 * non-zero handling. Binding failures and exceptions during the walk both give false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// Provides safety check for Newtonsoft.Json JsonSerializer calls. 
    /// </summary>
    public class JsonNetSerializerValidator : IUntrustedDeserializationValidator
    {
        /// <summary>
        /// Holds one accessor factory per runtime serializer type. GetOrAdd may run the factory
        /// delegate more than once under concurrent first calls, but only one result is kept.
        /// </summary>
        private readonly ConcurrentDictionary<Type, JsonSerializerAccessorFactory> _jsonSerializerAccessorFactoryCache 
            = new ConcurrentDictionary<Type, JsonSerializerAccessorFactory>();
        private const string DefaultInstanceFullName = "Newtonsoft.Json.Serialization.DefaultSerializationBinder";

        private const int TypeNameHandlingNone = 0;

        // MaxWalkDepth is conservative to protect against any object graphs that contain an infinite member loop so as to not
        // prevent the application from continuing to execute smoothly.
        private const int MaxWalkDepth = 15;

        /// <summary>
        /// Checks if the provided Type is JsonSerializer.
        /// </summary>
        public bool CanValidate(Type thisObjectType)
        {
            // Exact full-name match, so a subclass of JsonSerializer, which has a different name,
            // is not selected.
            return thisObjectType.FullName == "Newtonsoft.Json.JsonSerializer";

        }

        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            // Calls to Deserialize with Type will always have the Type as the second argument
            var targetType = context.ParamArray[1] as Type ?? context.ParamArray[1]?.GetType();

            // ParamArray must hold at least two entries. A Type argument is used as the target
            // directly, any other argument contributes its runtime type, and a null argument
            // leaves the target null, which sends IsSafeInternal to its serializer-only branch.
            return IsSafe(thisObject, targetType);
        }

        public bool IsSafe(object thisObject, Type targetType)
        {
            var serializerType = thisObject.GetType();

            var resolver = _jsonSerializerAccessorFactoryCache.GetOrAdd(serializerType, type => new JsonSerializerAccessorFactory(type));

            // When binding fails, the accessor is never used: the && below short-circuits and the
            // call returns false.
            var bindResult = resolver.TryBindAccessor(thisObject, out var jsonSerializerAccessor);
            if (!bindResult)
            {
                // This will most likely happen because the user is using some strange serializer, which may cause false positives on detection
                Logging.LogWarning(() =>
                    $"Failed to bind '{serializerType.FullName}' from '{serializerType.Assembly.FullName}' for reflection. This may result in false positives.");
            }

            return bindResult && IsSafeInternal(jsonSerializerAccessor, targetType);
        }

        private bool IsSafeInternal(
            JsonSerializerAccessor jsonSerializerAccessor,
            Type targetType)
        {
            // With no target type there is no contract graph to walk, so the call is judged by the
            // serializer-wide type-name handling and the binder alone.
            if (targetType == default)
            {
                // For example, handling 0 returns true at once, a non-zero handling with no binder
                // set returns false, and any handling with a custom binder type returns true.
                var serializerTypeNameHandling = jsonSerializerAccessor.GetTypeNameHandling();
                return (serializerTypeNameHandling.HasValue && serializerTypeNameHandling.Value == TypeNameHandlingNone)
                       || !JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);
            }

            try
            {
                var settingsDisabled =
                    HasContractTypeNameHandlingDisabled(jsonSerializerAccessor, targetType);

                var defaultBinderUsed = JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);

                return settingsDisabled || !defaultBinderUsed;

            }
            catch (Exception e)
            {
                Logging.LogWarning(
                    $"Failed to render json contracts for target type {targetType}. This may cause false positives. {e}");
                // Any exception makes the call return false. This includes the one raised when the
                // lazy walk starts on a null contract resolver.
                return false;
            }
        }

        private bool HasContractTypeNameHandlingDisabled(
            JsonSerializerAccessor jsonSerializerAccessor,
            Type targetType)
        {
            var typeNameHandling = jsonSerializerAccessor.GetTypeNameHandling();

            // Most libraries and applications using Json.NET will use the default settings, which means no TypeNameHandling will be applied
            // but there are obviously exceptions
            if (!typeNameHandling.HasValue)
            {
                // A null value arises only when the serializer accessor had no handling delegate.
                // The walk is skipped, and false means the handling is not known to be disabled.
                return false;
            }

            var resolverAccessor = jsonSerializerAccessor.GetContractResolver();

            // The sequence is lazy: nothing resolves until FirstOrDefault enumerates it.
            // Enumeration stops at the first vertex with non-zero handling, so the rest of the
            // graph is never walked.
            var concreteTypesFromTarget =
                ResolveTypeGraph(resolverAccessor, targetType, typeNameHandling.Value);

            var firstResult = concreteTypesFromTarget.FirstOrDefault(
                x => x.ResolvedTypeNameHandling != TypeNameHandlingNone);

            if (firstResult != null)
            {
                if (firstResult.ParentType != default && firstResult.SourceJsonProperty != null)
                {
                    Logging.LogDebug(() =>
                    {
                        var targetTypeName = firstResult.TargetType.FullName;
                        var parentTypeName = firstResult.ParentType.FullName;
                        var propertyName = firstResult.SourceJsonProperty.GetPropertyName();
                        return
                            $"Type '{targetTypeName}' from '{parentTypeName}'.'{propertyName}' was found to have TypeNameHandling set to effectively {firstResult.ResolvedTypeNameHandling}.";
                    });
                }
                else
                {
                    Logging.LogDebug(() =>
                    {
                        var targetTypeName = firstResult.TargetType.FullName;
                        return
                            $"Type '{targetTypeName}' was found to have TypeNameHandling set to effectively {firstResult.ResolvedTypeNameHandling}.";
                    });
                }
               
            }
            
            return firstResult == null;
        }

        private IEnumerable<Vertex> ResolveTypeGraph(
            JsonContractResolverAccessor jsonContractResolverAccessor,
            Type root, 
            int defaultTypeNameHandling)
        {
            // One visited set is shared by every branch of the walk, so a type expanded under one
            // property is not expanded again under another.
            var visited = new HashSet<Type>();

            var resolvedTypes =
                ResolveTypeGraph(
                    jsonContractResolverAccessor, 
                    root, 
                    null,
                    null,
                    visited, 
                    defaultTypeNameHandling,
                    MaxWalkDepth);

            foreach (var typeGraphVertex in resolvedTypes)
            {
                yield return typeGraphVertex;
            }
        }

        private IEnumerable<Vertex> ResolveTypeGraph(
            JsonContractResolverAccessor jsonContractResolverAccessor,
            Type targetType,
            Type parentType,
            JsonPropertyAccessor sourceJsonPropertyAccessor,
            ISet<Type> visited,
            int defaultTypeNameHandling,
            int maxDepth)
        {
            // The root starts at MaxWalkDepth 15 and each level subtracts one. Vertices are
            // produced at depths 15 down to 0, which is sixteen levels, and a call at -1 stops
            // with a warning.
            if (maxDepth < 0)
            {
                Logging.LogWarning(() => $"When walking the input object graph, a maximum depth of {MaxWalkDepth} was reached. " +
                                         "To protect the application, further walking of this object has been stopped. This may introduce untrusted deserialization false negatives.");
                yield break;
            }

            var result = jsonContractResolverAccessor.ResolveContract(targetType);

            var jsonContainerContractInstance = result as JsonContainerContractAccessor;

            // Effective handling is the first non-null of: the property's own handling, the
            // container contract's item handling, the property's item handling, then the
            // serializer default. For example, a property with null handling, a container item
            // handling of 0 and a non-zero serializer default give 0. A non-container root has no
            // property, so it gets the serializer default.
            var vertex = new Vertex
            {
                ParentType = parentType,
                TargetType = targetType,
                TargetJsonContainerContract = jsonContainerContractInstance,
                SourceJsonProperty = sourceJsonPropertyAccessor,
                ResolvedTypeNameHandling = sourceJsonPropertyAccessor?.GetTypeNameHandling() 
                                           ?? jsonContainerContractInstance?.GetItemTypeNameHandling() 
                                           ?? sourceJsonPropertyAccessor?.GetItemTypeNameHandling() 
                                           ?? defaultTypeNameHandling
            };

            // The vertex is yielded before the visited check, so a type seen again still gets a
            // vertex carrying this property's handling; only its children are skipped.
            yield return vertex;

            if (visited.Contains(targetType))
            {
                yield break;
            }

            visited.Add(targetType);
            

            // Only object contracts are expanded. A container's item type is not walked, and its
            // handling reaches the vertex only through the item setting above.
            if (result is JsonObjectContractAccessor objectContractAccessor)
            {
                var resolvedJsonProperties = objectContractAccessor.GetProperties();

                foreach (var jsonPropertyAccessor in resolvedJsonProperties)
                {
                    // If the creator-parameter lookup by this property's name returns a property,
                    // that one supplies the handling for the child vertex. The child's type still
                    // comes from the original property.
                    var propertyAsJsonPropertyAccessor = objectContractAccessor.CreatorParametersGetClosestMatchProperty(jsonPropertyAccessor.GetPropertyName())
                                                         ?? jsonPropertyAccessor;

                    var jsonPropertyType = jsonPropertyAccessor.GetPropertyType();

                    var subVertices = ResolveTypeGraph(
                        jsonContractResolverAccessor,
                        jsonPropertyType,
                        targetType,
                        propertyAsJsonPropertyAccessor,
                        visited, 
                        defaultTypeNameHandling,
                        maxDepth - 1);

                    foreach (var subVertex in subVertices)
                    {
                        yield return subVertex;
                    }
                }
            }
        }

        private bool JsonSerializerUsesDefaultBinder(JsonSerializerAccessor jsonSerializerAccessor)
        {
            // The modern binder wins; the legacy binder is read only when the modern one is null.
            var currentBinderTypeName = jsonSerializerAccessor.GetSerializationBinder()?.GetType().FullName ?? jsonSerializerAccessor.GetBinder()?.GetType().FullName;

            var isDefault = currentBinderTypeName == DefaultInstanceFullName || currentBinderTypeName == null; // null indicates default binder being used

            if (!isDefault)
            {
                Logging.LogDebug(() => $"A non-default binder '{currentBinderTypeName}' was detected, will assume protections are enabled.");
            }

            return isDefault;
        }

        /// <summary>
        /// Records one edge of the walk: the type reached, the type and property it was reached
        /// from (both null at the root), and its effective handling.
        /// </summary>
        private class Vertex
        {
            public Type ParentType { get; set; }

            public Type TargetType { get; set; }

            public JsonPropertyAccessor SourceJsonProperty { get; set; }

            public object TargetJsonContainerContract { get; set; }

            public int ResolvedTypeNameHandling { get; set; }
        }
    }
}
