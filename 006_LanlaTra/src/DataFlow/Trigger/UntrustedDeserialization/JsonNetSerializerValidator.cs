/*
 * Decides whether a Json.NET serializer is set up so that type names in the input cannot choose
 * which types get created. It walks the target type's contract graph through the serializer's
 * contract resolver. For each reachable property type it works out an effective TypeNameHandling.
 * It counts the validations as confirmed when every one of those values is None, or when the
 * binder is not exactly DefaultSerializationBinder. A failure while resolving contracts is logged
 * and reported as not confirmed.
 */
using Antlr4.Runtime.Misc;
using LanlaTra.Sensors;
using DalteNo.Utilities.StackTrace;
using DalteNo.ClientMessages.Settings;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.DataFlow.Trigger.Confidence;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization
{
    public class JsonNetSerializerValidator
    {
        /// <summary>
        /// Compared by exact type equality, so a subclass of DefaultSerializationBinder counts as a
        /// non-default binder.
        /// </summary>
        private readonly Type _defaultInstanceFullName = typeof(DefaultSerializationBinder);

        /// <summary>
        /// Returns true when no type in the target's property graph resolves to a TypeNameHandling
        /// other than None, or when the serializer's binder is not the default one. A null target
        /// type is judged by the serializer-wide setting and binder alone.
        /// </summary>
        public bool AreValidationsConfirmed(JsonSerializer serializer, Type targetType)
        {
            if (targetType == null)
            {
                // With no target type there is no graph to walk, so only the serializer-wide
                // TypeNameHandling and the binder decide.
                return serializer.TypeNameHandling == TypeNameHandling.None || !JsonSerializerUsesDefaultBinder(serializer);
            }

            try
            {
                // The graph walk may throw while resolving contracts, which is why it runs inside
                // the try.
                var hasTypeNameHandlingDisabled = HasContractTypeNameHandlingDisabled(serializer, targetType);
                var usesDefaultSerializationBinder = JsonSerializerUsesDefaultBinder(serializer);
                return hasTypeNameHandlingDisabled || !usesDefaultSerializationBinder;
            }
            catch (Exception e) // We want to swallow all exceptions here to support product continuity and backwards compatibility.
            {
                Logging.LogWarning($"Failed to render json contracts for target type {targetType}. This may cause false positives. {e}");
                // Failure means the validations are not confirmed.
                return false;
            }

        }

        /// <summary>
        /// Yields the type itself first, then each BaseType in turn until BaseType is null, so a
        /// class ends with Object and an interface yields only itself.
        /// </summary>
        private static IEnumerable<System.Type> GetInheritanceHierarchy(Type type)
        {
            for (System.Type current = type; current != null; current = current.BaseType)
            {
                yield return current;
            }
        }

        private bool HasContractTypeNameHandlingDisabled(JsonSerializer serializer, Type targetType)
        {
            // The walk is lazy, so FirstOrDefault stops resolving contracts at the first vertex
            // whose handling is not None.
            var allTypesInGraph = ResolveTypeGraph(serializer.ContractResolver, targetType, serializer.TypeNameHandling);

            var firstResult = allTypesInGraph.FirstOrDefault(x => x.ResolvedTypeNameHandling != TypeNameHandling.None);

            if (firstResult != null)
            {
                if (firstResult.ParentType != null && firstResult.SourceJsonProperty != null)
                {
                    Logging.LogDebug(() =>
                    {
                        var resultType = firstResult.TargetType.FullName;
                        var parentType = firstResult.ParentType.FullName;
                        var property = firstResult.SourceJsonProperty.PropertyName;
                        var tnh = firstResult.ResolvedTypeNameHandling;
                        return $"Type '{resultType}' from '{parentType}'.'{property}' was found to have TypeNameHandling set to effectively {tnh}.";
                    });
                }
                else
                {
                    Logging.LogDebug(() =>
                    {
                        var resultType = firstResult.TargetType.FullName;
                        var tnh = firstResult.ResolvedTypeNameHandling;
                        return $"Type '{resultType}' was found to have TypeNameHandling set to effectively {tnh}.";
                    });
                }
            }

            // True only when every vertex visited resolved to TypeNameHandling.None.
            return firstResult == null;
        }

        private IEnumerable<Vertex> ResolveTypeGraph(IContractResolver resolver, Type root, TypeNameHandling defaultTypeNameHandling)
        {
            // One visited set is shared by the whole recursion, so a self-referencing type such as
            // a node with a node-typed property is expanded only once instead of recursing
            // forever.
            var visited = new HashSet<Type>();
            foreach (var vertex in ResolveTypeGraph(resolver, root, null, null, visited, defaultTypeNameHandling))
            {
                yield return vertex;
            }
        }

        private IEnumerable<Vertex> ResolveTypeGraph(IContractResolver resolver, Type targetType, Type parentType, JsonProperty sourceJsonProperty, HashSet<Type> visited, TypeNameHandling defaultTypeNameHandling)
        {
            var jsonContract = resolver.ResolveContract(targetType);
            var jsonContainerContract = jsonContract as JsonContainerContract;

            // Precedence is the property's own setting, then the target container's item setting,
            // then the property's item setting, then the serializer default. Example: a List-typed
            // property with no TypeNameHandling whose ItemTypeNameHandling is Auto resolves to
            // Auto, even if the serializer default is None.
            TypeNameHandling TypeNameHandlingOrDefault()
            {
                return
                   sourceJsonProperty?.TypeNameHandling
                   ?? jsonContainerContract?.ItemTypeNameHandling
                   ?? sourceJsonProperty?.ItemTypeNameHandling
                   ?? defaultTypeNameHandling;
            }

            var currentElement = new Vertex()
            {
                ParentType = parentType,
                TargetType = targetType,
                TargetJsonContainerContract = jsonContainerContract,
                SourceJsonProperty = sourceJsonProperty,
                ResolvedTypeNameHandling = TypeNameHandlingOrDefault(),
            };
            // The vertex is yielded before its children, so the root is always checked first. A
            // type already visited still yields a vertex carrying the settings of the property
            // that reached it.
            yield return currentElement;

            if (!visited.Contains(targetType))
            {
                visited.Add(targetType);
                // Only object contracts are expanded into their properties; the item types of
                // lists, dictionaries and other contracts are not walked here.
                if (jsonContract is JsonObjectContract objectContract)
                {
                    foreach (var prop in objectContract.Properties)
                    {
                        // If a constructor parameter matches the property by name, that
                        // parameter's settings take the property's place when resolving the
                        // child's handling.
                        var isConstructorParameter = objectContract.CreatorParameters.GetClosestMatchProperty(prop.PropertyName) ?? prop;
                        foreach (var result in ResolveTypeGraph(resolver, prop.PropertyType, targetType, isConstructorParameter, visited, defaultTypeNameHandling))
                        {
                            yield return result;
                        }
                    }
                }
            }

           
        }

        /// <summary>
        /// One node of the walk: the type reached, the type and property it was reached from (both
        /// null for the root), and the handling resolved for it.
        /// </summary>
        private class Vertex
        {
            public Type ParentType { get; set; }
            public Type TargetType { get; set; }
            public JsonProperty SourceJsonProperty { get; set; }
            public JsonContainerContract TargetJsonContainerContract { get; set; }
            public TypeNameHandling ResolvedTypeNameHandling { get; set; }
        }

        private bool JsonSerializerUsesDefaultBinder(JsonSerializer serializer)
        {
            var currentBinder = serializer.SerializationBinder?.GetType();
            // A null binder gives false, so a missing binder is treated like a non-default one and
            // counts as protection.
            var validBinder = currentBinder?.Equals(_defaultInstanceFullName) ?? false;
            if (!validBinder)
            {
                Logging.LogDebug(() => $"A non-default binder '{currentBinder?.FullName ?? "<null>"}' was detected, will assume protections are enabled.");
            }

            return validBinder;
        }
    }
}
