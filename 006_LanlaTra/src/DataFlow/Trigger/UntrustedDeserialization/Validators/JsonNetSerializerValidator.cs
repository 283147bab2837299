using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.DataFlow;
using LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet;
using LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;
using DalteNo;
using DalteNo.Utilities;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    // ReSharper disable once ClassNeverInstantiated.Global
    // ReSharper disable once UnusedType.Global
    /// <summary>
    ///     Provides an untrusted deserialization validator for the Newtonsoft.Json.JsonSerializer class.
    /// </summary>
    public class JsonNetSerializerValidator : IUntrustedDeserializationValidator
    {
        // Source: https://source.dot.net/#Newtonsoft.Json/Serialization/DefaultSerializationBinder.cs,ca632277c971ced0
        //         https://github.com/JamesNK/Newtonsoft.Json/blob/master/Src/Newtonsoft.Json/Serialization/DefaultSerializationBinder.cs
        private const string DefaultInstanceFullName = "Newtonsoft.Json.Serialization.DefaultSerializationBinder";
        /// <summary>
        /// Newtonsoft.Json's TypeNameHandling.None has the value zero; any other value lets the
        /// payload name the type to create.
        /// </summary>
        private const int TypeNameHandlingNone = 0;
        
        /// <summary>
        /// One accessor factory per concrete serializer type, so the reflection binding is built
        /// once per type and shared across threads.
        /// </summary>
        private readonly IConcurrentDictionary<Type, JsonSerializerAccessorFactory>
            _jsonSerializerAccessorFactoryCache;

        public JsonNetSerializerValidator(IDataStructureFactory dataStructureFactory)
        {
            _jsonSerializerAccessorFactoryCache =
                dataStructureFactory.BuildConcurrentDictionary<Type, JsonSerializerAccessorFactory>();
        }
        
        /// <inheritdoc />
        public bool CanValidate(Type thisObjectType)
        {
            return thisObjectType.FullName == "Newtonsoft.Json.JsonSerializer";
        }

        /// <inheritdoc />
        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            // ParamArray[1] is `Type` for serializers Deserialize(...) method (2nd param).
            object paramObject = context.ParamArray[1];
            // The second argument may be a Type or an instance; an instance stands for its runtime
            // type, and a null argument leaves the target type null.
            Type targetType = paramObject as Type ?? paramObject?.GetType();

            return IsSafe(thisObject, targetType);
        }
        
        /// <summary>
        /// Safe only when the accessor binds to the serializer and the contract and binder checks
        /// pass; a failed bind counts as unsafe.
        /// </summary>
        public bool IsSafe(object thisObject, Type targetType)
        {
            JsonSerializerAccessor jsonSerializerAccessor = null;
            var jsonSerializerAccessorFactory = _jsonSerializerAccessorFactoryCache.GetOrAdd(
                thisObject.GetType(),
                type => new JsonSerializerAccessorFactory(type));

            return
                jsonSerializerAccessorFactory.TryBindAccessor(
                    thisObject,
                    out jsonSerializerAccessor) &&
                IsSafeInternal(jsonSerializerAccessor, targetType);
        }

        /// <summary>
        /// Safe when no reachable type can take a type name from the payload, or when a non-default
        /// binder is set to vet the names.
        /// </summary>
        private bool IsSafeInternal(JsonSerializerAccessor jsonSerializerAccessor, Type targetType)
        {
            // With no target type there is no graph to walk, so the call is judged by the
            // serializer-wide type-name handling and the binder alone.
            if (targetType == null)
            {
                return jsonSerializerAccessor.GetTypeNameHandling() == TypeNameHandlingNone || !JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);
            }

            try
            {
                var hasContractTypeNameHandlingDisabled =
                    HasContractTypeNameHandlingDisabled(jsonSerializerAccessor, targetType);
                var usesDefaultBinder =
                    JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);

                // Either condition alone is enough: with type names off the binder is never asked,
                // and a custom binder is assumed to restrict types.
                return hasContractTypeNameHandlingDisabled || !usesDefaultBinder;
            }
            catch (Exception e)
            {
                Logging.LogWarning(
                    $"Failed to render json contracts for target type {targetType}. This may cause false positives. {e}");
                // Any failure while walking contracts is treated as unsafe, trading false
                // positives for not missing a real case.
                return false;
            }
        }
        
        private bool HasContractTypeNameHandlingDisabled(JsonSerializerAccessor jsonSerializerAccessor, Type targetType)
        {
            // Source: https://source.dot.net/#Newtonsoft.Json/Serialization/JsonSerializerInternalReader.cs,4a2297aae9d0c019
            //         https://github.com/JamesNK/Newtonsoft.Json/blob/master/Src/Newtonsoft.Json/Serialization/JsonSerializerInternalReader.cs
            // Source: https://source.dot.net/#Newtonsoft.Json/JsonSerializer.cs,11b29bd974cc9b7f
            //         https://github.com/JamesNK/Newtonsoft.Json/blob/master/Src/Newtonsoft.Json/JsonSerializer.cs
            var jsonSerializerTypeNameHandling = jsonSerializerAccessor.GetTypeNameHandling();
            // Without a readable serializer setting the effective handling cannot be worked out,
            // so the type counts as not disabled.
            if (!jsonSerializerTypeNameHandling.HasValue)
            {
                return false;
            }
            
            var contractResolver = jsonSerializerAccessor.GetContractResolver();
            
            // Filters for any element (vertices) whose type name handling is not `None` (jsonSerializer type name
            // handling is restricted by `default` Contract type name handling dependency), looking for any resolvable
            // target type (as per `first` being non-null) whose contract does not have type name handling is set to
            // `None` (json serializer defaults to enabling type name handling during resolution).
            // We match any resolvable type as per the documentation of the deserialization method.
            var matchingResult = ResolveTypeGraph(
                    contractResolver,
                    targetType,
                    jsonSerializerTypeNameHandling.Value)
                .FirstOrDefault(x => x.ResolvedTypeNameHandling != TypeNameHandlingNone);
            
            // LogDebug statement to emit extra details about the enabled deserialization.
            if (matchingResult != null)
            {
                // Only vertices reached through a property have a parent and source property; the
                // root vertex has neither.
                if (matchingResult.ParentType != null && matchingResult.SourceJsonProperty != null)
                {
                    Logging.LogDebug(
                        () =>
                        {
                            var typeName = matchingResult.TargetType.FullName;
                            var sourceJsonProperty = matchingResult.SourceJsonProperty;
                            var parentName = matchingResult.ParentType.FullName;
                            var sourceJsonPropertyTypeName = sourceJsonProperty.GetPropertyName();

                            return
                                $"Type '{typeName}' from '{parentName}'.'{sourceJsonPropertyTypeName}' " +
                                $"was found to have TypeNameHandling set to effectively {matchingResult.ResolvedTypeNameHandling}.";
                        }
                    );
                }
                else
                {
                    Logging.LogDebug(
                        () =>
                        {
                            var typeName = matchingResult.TargetType.FullName;

                            return $"Type '{typeName}' was found to have TypeNameHandling set to effectively {matchingResult.ResolvedTypeNameHandling}.";
                        }
                    );
                }
            }

            // True only when every vertex in the graph resolves to None.
            return matchingResult == null;
        }

        // Represents an element in the graph jumping from binding accessor to property
        // only the property has knowledge on how to retrieve its underlying source type,
        // there is no direct Vertex(TypeA, TypeB) <- Neighbor(TypeB) connection.
        // TargetJsonContainer is null when targetType is not a container type (arrays, interfaces, collections...)
        private class Vertex
        {
            public Type ParentType { get; set; }
            public Type TargetType { get; set; }
            public JsonPropertyAccessor SourceJsonProperty { get; set; }
            public object TargetJsonContainerContract { get; set; }
            public int ResolvedTypeNameHandling { get; set; }
        }

        /// <summary>
        /// Walks the root type and every property type reachable from it, depth first, starting
        /// with an empty visited set and no parent.
        /// </summary>
        private IEnumerable<Vertex> ResolveTypeGraph(
            JsonContractResolverAccessor jsonContractResolverAccessor,
            Type root,
            int defaultTypeNameHandling)
        {
            return ResolveTypeGraph(
                jsonContractResolverAccessor,
                root,
                null,
                null,
                new HashSet<Type>(),
                defaultTypeNameHandling);
        }

        private IEnumerable<Vertex> ResolveTypeGraph(
            JsonContractResolverAccessor jsonContractResolverAccessor,
            Type targetType,
            Type parentType,
            JsonPropertyAccessor sourceJsonPropertyAccessor,
            HashSet<Type> visited,
            int defaultTypeNameHandling)
        {
            // The contract can be null when the resolver is missing, so both casts below then
            // yield null.
            var jsonContractType = jsonContractResolverAccessor.ResolveContract(targetType);
            JsonContainerContractAccessor jsonContainerContract =
                jsonContractType as JsonContainerContractAccessor;
            
            // The vertex is yielded before the visited check, so a repeated type is still reported
            // with the handling of the property that reached it.
            yield return new Vertex
            {
                ParentType = parentType,
                TargetType = targetType,
                TargetJsonContainerContract = jsonContainerContract,
                SourceJsonProperty = sourceJsonPropertyAccessor,
                ResolvedTypeNameHandling = 
                    // Source: https://source.dot.net/#Newtonsoft.Json/Serialization/JsonSerializerInternalReader.cs,09baa95d35ec1df6
                    //         https://github.com/JamesNK/Newtonsoft.Json/blob/master/Src/Newtonsoft.Json/Serialization/JsonSerializerInternalReader.cs
                    sourceJsonPropertyAccessor?.GetTypeNameHandling() // This can be null when no property is used to transition to the following type, e.g. when checking nested type or list item.
                    ?? jsonContainerContract?.GetItemTypeNameHandling() // This can be null when targetType is not an IEnumerable.
                    ?? sourceJsonPropertyAccessor?.GetItemTypeNameHandling() // This can be null when no property isn't referring to an IEnumerable  or when item type handling is 'None'.
                    ?? defaultTypeNameHandling // This shouldn't ever be null.
            };

            // Stops recursion on cycles and repeated types, such as a type that has a property of
            // its own type.
            if (!visited.Add(targetType))
            {
                yield break;
            }

            var jsonObjectContractAccessor = jsonContractType as JsonObjectContractAccessor;
            // Only object contracts have properties; arrays, dictionaries and primitives end the
            // walk here.
            if (jsonObjectContractAccessor == null)
            {
                yield break;
            }

            foreach (var propertyAccessor in jsonObjectContractAccessor.GetProperties())
            {
                // Targets any constructor parameter by the same name and uses its proper settings, otherwise uses the field type.
                //
                // ref: Newtonsoft.Json.Serialization.JsonContract.GetCreatorParameter
                //      https://source.dot.net/#Newtonsoft.Json/Serialization/JsonSerializerInternalBase.cs,049b4cf06f30c7bf
                var creatorParameterPropertyAccessorMatch =
                    jsonObjectContractAccessor.CreatorParametersGetClosestMatchProperty(
                        propertyAccessor.GetPropertyName());

                // Ordered operation to retrieve both properties and creator parameter options and prioritizes the
                // creator parameter instead.
                //
                // ref: Newtonsoft.Json.Serialization.JsonSerializerInternalReader.CreateNewObject
                //      https://source.dot.net/#Newtonsoft.Json/Serialization/JsonSerializerInternalReader.cs,e8af046527f177b3
                var resolvedPropertyAccessor = creatorParameterPropertyAccessorMatch ?? propertyAccessor;
                // Recursion shares the visited set, so each type's properties are expanded only
                // once in the whole walk.
                var resolvedTypeGraphEnumerable = ResolveTypeGraph(
                    jsonContractResolverAccessor,
                    resolvedPropertyAccessor.GetPropertyType(),
                    targetType,
                    resolvedPropertyAccessor,
                    visited,
                    defaultTypeNameHandling);

                foreach (var variable in resolvedTypeGraphEnumerable)
                {
                    yield return variable;
                }
            }
        }

        private bool JsonSerializerUsesDefaultBinder(JsonSerializerAccessor jsonSerializerAccessor)
        {
            // JsonSerializer offers two models for binding: a modern 'SerializationBinder' and a legacy 'Binder'.
            //
            // Based on the conditional statement within the `Binder` property getter, a binder is set at
            // initialization time (ctor), so we can assume it will never be null, as-is.
            //
            // The Binder property within the JsonSerializer is marked as deprecated, and will use the given
            // SerializationBinder if it exists to bridge the default mapping provided by the latter.
            // As per the documentation, the implementation of the SerializationBinder takes precedence over any
            // old binder implementation (Binder).
            // ref: https://www.newtonsoft.com/json/help/html/T_Newtonsoft_Json_Serialization_DefaultSerializationBinder.htm
            
            // If Binder is any other value than the default 'DefaultSerializationBinder' then we assume the developer
            // has taken precautions against untrusted deserialization.
            var currentBinderTypeName = 
                jsonSerializerAccessor.GetSerializationBinder()?.GetType().FullName ??
                jsonSerializerAccessor.GetBinder()?.GetType().FullName;
            
            // A null name means neither binder could be read, and that is treated like the default
            // binder, the stricter choice.
            var jsonSerializerUsesDefaultBinder =
                currentBinderTypeName == DefaultInstanceFullName ||
                currentBinderTypeName == null;

            if (!jsonSerializerUsesDefaultBinder)
            {
                Logging.LogDebug(() => $"A non-default binder '{currentBinderTypeName}' was detected, will assume protections are enabled.");
            }

            return jsonSerializerUsesDefaultBinder;
        }
    }
}
