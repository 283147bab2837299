/*
 * Binds, for one serializer type, reflection delegates for the serializer's binder,
 * TypeNameHandling and ContractResolver, and for the contract and property members reached through
 * that resolver. Serializer members are resolved first; the ContractResolver property's declared
 * type then anchors the search for the contract and property types in the same assembly, and
 * completeness is checked last. TryBindAccessor wraps a serializer instance with these shared
 * delegates, and resolved contracts are wrapped by a factory that picks the container, object or
 * unknown accessor from the contract's type hierarchy. A member that cannot be found leaves its
 * delegate null and logs a warning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Utilities;
using LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    /// <summary>
    /// Creates a new instance of accessor delegates for latebinding to Json.NET members.
    /// </summary>
    public class JsonSerializerAccessorFactory
    {
        /// <summary>
        /// Only public instance members are searched, though a getter found through them may itself
        /// be non-public.
        /// </summary>
        private const BindingFlags PublicInstance = BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// Either binder accessor is enough for a full bind.
        /// </summary>
        private readonly Func<object, object> _jsonSerializerModernBinderAccessor;
        private readonly Func<object, object> _jsonSerializerLegacyBinderAccessor;
        private readonly Func<object, int> _jsonSerializerTypeNameHandlingAccessor;
        private readonly Func<object, object> _jsonSerializerContractResolverAccessor;
        /// <summary>
        /// Builds a resolver accessor around a resolver instance, sharing the resolve and
        /// contract-factory delegates below.
        /// </summary>
        private readonly Func<object, JsonContractResolverAccessor> _jsonSerializerContractResolverAccessorFactory;

        private readonly Func<object, Type, object> _jsonContractResolverResolveContractAccessor;
        private readonly Func<object, JsonContractTypeAccessor> _jsonContractAccessorFactory;
        private readonly Func<object, int?> _jsonContainerContractItemTypeNameHandlingAccessor;
        private readonly Func<object, IEnumerable> _jsonObjectContractPropertiesAccessor;
        private readonly Func<object, string, object> _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor;

        /// <summary>
        /// Builds property accessors from raw Json.NET property objects; it is used by the object
        /// contract accessor for both its property list and its closest-match lookup.
        /// </summary>
        private readonly Func<object, JsonPropertyAccessor> _jsonPropertyAccessorFactory;
        private readonly Func<object, string> _jsonPropertyNameAccessor;
        private readonly Func<object, Type> _jsonPropertyTypeAccessor;
        private readonly Func<object, int?> _jsonPropertyTypeNameHandlingAccessor;
        private readonly Func<object, int?> _jsonPropertyItemTypeNameHandlingAccessor;

        public bool CanBindAccessors { get; }

        public Type JsonSerializerType { get; }

        public JsonSerializerAccessorFactory(Type jsonSerializerType)
        {
            JsonSerializerType = jsonSerializerType;

            _jsonSerializerModernBinderAccessor = GetSerializationBinderAccessor(jsonSerializerType);
            _jsonSerializerLegacyBinderAccessor = GetBinderAccessor(jsonSerializerType);
            _jsonSerializerTypeNameHandlingAccessor = GetTypeNameHandlingAccessor(jsonSerializerType);
            // jsonContractResolverType is null when the property is missing, and then every lookup
            // below fails and warns as well.
            _jsonSerializerContractResolverAccessor = GetContractResolverAccessor(jsonSerializerType, out var jsonContractResolverType);
            // The lambda reads the resolve and contract-factory fields when it is invoked, not
            // when it is created, so assigning them on the following lines still reaches it; the
            // property accessor factory below relies on the same rule.
            _jsonSerializerContractResolverAccessorFactory = instance => new JsonContractResolverAccessor(instance, _jsonContractResolverResolveContractAccessor, _jsonContractAccessorFactory);

            _jsonContractResolverResolveContractAccessor = GetResolveContractAccessor(jsonContractResolverType);
            _jsonContractAccessorFactory = CreateJsonContractTypeAccessorFactory();
            _jsonContainerContractItemTypeNameHandlingAccessor = GetJsonContainerContractItemTypeNameHandlingAccessor(jsonContractResolverType);
            _jsonObjectContractPropertiesAccessor = GetJsonObjectContractProperties(jsonContractResolverType);
            _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor = GetJsonObjectCreatorParametersGetClosestMatchProperty(jsonContractResolverType);

            _jsonPropertyAccessorFactory = instance => new JsonPropertyAccessor(instance, _jsonPropertyNameAccessor, _jsonPropertyTypeAccessor, _jsonPropertyTypeNameHandlingAccessor, _jsonPropertyItemTypeNameHandlingAccessor);
            _jsonPropertyNameAccessor = GetJsonPropertyNameAccessor(jsonContractResolverType);
            _jsonPropertyTypeAccessor = GetJsonPropertyTypeAccessor(jsonContractResolverType);
            _jsonPropertyTypeNameHandlingAccessor = GetJsonPropertyTypeNameHandlingAccessor(jsonContractResolverType);
            _jsonPropertyItemTypeNameHandlingAccessor = GetJsonPropertyItemTypeNameHandlingAccessor(jsonContractResolverType);

            // Must run after every field is assigned, because it checks each one for null.
            CanBindAccessors = IsFullyBound(jsonSerializerType);
        }

        /// <summary>
        /// Always produces an accessor, even for a partial bind; the return value tells the caller
        /// whether all its delegates were found.
        /// </summary>
        public bool TryBindAccessor(object instance, out JsonSerializerAccessor jsonSerializerAccessor)
        {
            jsonSerializerAccessor = new JsonSerializerAccessor(instance, _jsonSerializerModernBinderAccessor, _jsonSerializerLegacyBinderAccessor, _jsonSerializerTypeNameHandlingAccessor, _jsonSerializerContractResolverAccessor, _jsonSerializerContractResolverAccessorFactory);
            return CanBindAccessors;
        }

        private Func<object, object> GetSerializationBinderAccessor(Type jsonSerializerType)
        {
            // Not required, so its absence is not logged; IsFullyBound accepts the legacy Binder
            // accessor in its place.
            if (GetPropertyGetMethodInfo(jsonSerializerType, "SerializationBinder", false) is { } serializationBinderMethodInfo)
            {
                return obj => serializationBinderMethodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, object> GetBinderAccessor(Type jsonSerializerType)
        {
            if (GetPropertyGetMethodInfo(jsonSerializerType, "Binder") is { } binderMethodInfo)
            {
                return obj => binderMethodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, int> GetTypeNameHandlingAccessor(Type jsonSerializerType)
        {
            if (GetPropertyGetMethodInfo(jsonSerializerType, "TypeNameHandling") is { } typeNameHandlingMethodInfo)
            {
                // The boxed enum value is unboxed straight to int, so callers work with raw enum
                // values rather than the Json.NET type.
                return obj => (int)typeNameHandlingMethodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, object> GetContractResolverAccessor(Type jsonSerializerType, out Type contractResolverType)
        {
            if (GetPropertyGetMethodInfo(jsonSerializerType, "ContractResolver") is { } contractResolverMethodInfo)
            {
                // The getter's declared return type, not the runtime resolver's type, anchors
                // later lookups, so ResolveContract must be declared on that type to be found.
                contractResolverType = contractResolverMethodInfo.ReturnType;
                return obj => contractResolverMethodInfo.Invoke(obj, new object[] {});
            }

            contractResolverType = null;
            return null;
        }

        private Func<object, Type, object> GetResolveContractAccessor(Type contractResolverType)
        {
            if (GetMethodMethodInfo(contractResolverType, "ResolveContract") is { } resolveContractMethodInfo)
            {
                // Each call passes the target Type as the single argument and returns the raw
                // contract object.
                return (instance, type) => resolveContractMethodInfo.Invoke(instance, new object[] { type });
            }

            return null;
        }

        private Func<object, JsonContractTypeAccessor> CreateJsonContractTypeAccessorFactory()
        {
            return instance =>
            {
                // A null contract gives null rather than an unknown wrapper.
                if (instance == null)
                {
                    return null;
                }

                // Walks from the runtime type up through its base types, and the first recognised
                // name wins. For example, a JsonObjectContract matches its own name before
                // reaching its JsonContainerContract base, a JsonArrayContract matches through its
                // JsonContainerContract base, and a type with neither name in its chain gets the
                // unknown accessor.
                var jsonContractTypes = GetInheritanceHierarchy(instance.GetType());
                foreach (var jsonContractType in jsonContractTypes)
                {
                    switch (jsonContractType.FullName)
                    {
                        case "Newtonsoft.Json.Serialization.JsonContainerContract":
                            return new JsonContainerContractAccessor(instance, _jsonContainerContractItemTypeNameHandlingAccessor);
                        case "Newtonsoft.Json.Serialization.JsonObjectContract":
                            return new JsonObjectContractAccessor(instance, _jsonContainerContractItemTypeNameHandlingAccessor, _jsonPropertyAccessorFactory, _jsonObjectContractPropertiesAccessor, _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor);
                    }
                }

                return new JsonUnknownContractAccessor(instance);
            };
        }

        private Func<object, int?> GetJsonContainerContractItemTypeNameHandlingAccessor(Type contractResolverType)
        {
            // The contract type is found by name in the resolver's assembly, so it needs no
            // compile-time reference to Json.NET.
            var jsonContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonContainerContract");
            if (GetPropertyGetMethodInfo(jsonContractType, "ItemTypeNameHandling") is { } contractItemTypeNameHandlingMethodInfo)
            {
                return instance =>
                {
                    var itemTypeNameHandling = contractItemTypeNameHandlingMethodInfo.Invoke(instance, new object[] { });
                    // A non-null box is unboxed to int; an unset nullable setting boxes to null
                    // and stays null.
                    return itemTypeNameHandling != null ? (int?)(int) itemTypeNameHandling : null;
                };
            }

            return null;
        }

        private Func<object, IEnumerable> GetJsonObjectContractProperties(Type contractResolverType)
        {
            var jsonContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
            if (GetPropertyGetMethodInfo(jsonContractType, "Properties") is { } jsonObjectContractPropertiesMethodInfo)
            {
                // Cast to the non-generic IEnumerable so that the items can be enumerated and
                // wrapped without knowing the collection's element type.
                return obj => (IEnumerable)jsonObjectContractPropertiesMethodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, string, object> GetJsonObjectCreatorParametersGetClosestMatchProperty(Type contractResolverType)
        {
            var jsonContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
            // If CreatorParameters is missing, the null-conditional passes a null type on, and the
            // method lookup then warns about a '<null>' type and fails.
            var creatorParametersMethodInfo = GetPropertyGetMethodInfo(jsonContractType, "CreatorParameters");
            if (GetMethodMethodInfo(creatorParametersMethodInfo?.ReturnType, "GetClosestMatchProperty") is { } getClosestMatchPropertyMethodInfo)
            {
                return (instance, parameterName) =>
                {
                    // Each call reads CreatorParameters afresh from the given contract and
                    // searches that collection for parameterName.
                    var jsonPropertyCollectionObject = creatorParametersMethodInfo.Invoke(instance, new object[] { });
                    return getClosestMatchPropertyMethodInfo.Invoke(jsonPropertyCollectionObject, new object[] { parameterName });
                };
            }

            return null;
        }

        private Func<object, string> GetJsonPropertyNameAccessor(Type contractResolverType)
        {
            var jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            if (GetPropertyGetMethodInfo(jsonPropertyType, "PropertyName") is { } propertyNameMethodInfo)
            {
                // Reads the property's name from a raw JsonProperty object.
                return obj => (string)propertyNameMethodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, Type> GetJsonPropertyTypeAccessor(Type contractResolverType)
        {
            var jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            if (GetPropertyGetMethodInfo(jsonPropertyType, "PropertyType") is { } propertyTypeMethodInfo)
            {
                // Returns the Type of the property as Json.NET describes it.
                return obj => (Type)propertyTypeMethodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, int?> GetJsonPropertyTypeNameHandlingAccessor(Type contractResolverType)
        {
            var jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            if (GetPropertyGetMethodInfo(jsonPropertyType, "TypeNameHandling") is { } propertyTypeNameHandlingMethodInfo)
            {
                return instance =>
                {
                    var typeNameHandling = propertyTypeNameHandlingMethodInfo.Invoke(instance, new object[] { });
                    // For example, a property with no TypeNameHandling set returns an empty
                    // nullable, which boxes to null and comes back as null; a set value comes back
                    // as its underlying int.
                    return typeNameHandling != null ? (int?)(int) typeNameHandling : null;
                };
            }

            return null;
        }

        private Func<object, int?> GetJsonPropertyItemTypeNameHandlingAccessor(Type contractResolverType)
        {
            var jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            if (GetPropertyGetMethodInfo(jsonPropertyType, "ItemTypeNameHandling") is { } itemTypeNameHandlingMethodInfo)
            {
                return instance =>
                {
                    var itemTypeNameHandling = itemTypeNameHandlingMethodInfo.Invoke(instance, new object[] { });
                    // Same null handling as the property's own TypeNameHandling: unset gives null,
                    // set gives the underlying int.
                    return itemTypeNameHandling != null ? (int?)(int) itemTypeNameHandling : null;
                };
            }

            return null;
        }

        private bool IsFullyBound(Type jsonSerializerType)
        {
            // Every delegate must be present except that one of the two binder accessors may be
            // missing. For example, a type exposing only Binder still binds fully, while one
            // lacking TypeNameHandling does not.
            var canBindAccessors =
                (_jsonSerializerModernBinderAccessor != null || _jsonSerializerLegacyBinderAccessor != null) &&
                _jsonSerializerTypeNameHandlingAccessor != null &&
                _jsonSerializerContractResolverAccessor != null &&
                _jsonSerializerContractResolverAccessorFactory != null &&

                _jsonContractResolverResolveContractAccessor != null &&
                _jsonContractAccessorFactory != null &&
                _jsonContainerContractItemTypeNameHandlingAccessor != null &&
                _jsonObjectContractPropertiesAccessor != null &&
                _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor != null &&

                _jsonPropertyAccessorFactory != null &&
                _jsonPropertyNameAccessor != null &&
                _jsonPropertyTypeAccessor != null &&
                _jsonPropertyTypeNameHandlingAccessor != null &&
                _jsonPropertyItemTypeNameHandlingAccessor != null;

            if (!canBindAccessors)
            {
                // Logged in addition to the per-member warnings already emitted during the
                // lookups.
                Logging.LogWarning("Failed to fully bind to type '" + (jsonSerializerType?.FullName ?? "<null>") + "'. This may introduce false positives.");
            }

            return canBindAccessors;
        }

        private static MethodInfo GetPropertyGetMethodInfo(Type type, string propertyName, bool requiredBind = true, BindingFlags bindingFlags = PublicInstance)
        {
            // GetGetMethod(true) also returns a non-public getter of a public property; a null
            // type or an absent property gives null.
            var retval = type?.GetProperty(propertyName, bindingFlags)?.GetGetMethod(true);
            // requiredBind set to false suppresses the warning for optional members such as
            // SerializationBinder.
            if (retval == null && requiredBind)
            {
                Logging.LogWarning("Type '" + (type?.FullName ?? "<null>") + "' has no property '" + propertyName + "'. This may introduce false positives.");
            }
            return retval;
        }

        private static MethodInfo GetMethodMethodInfo(Type type, string methodName, bool requiredBind = true, BindingFlags bindingFlags = PublicInstance)
        {
            // A null type gives null, so a failed earlier lookup simply carries through here with
            // another warning.
            var retval = type?.GetMethod(methodName, bindingFlags);
            if (retval == null && requiredBind)
            {
                Logging.LogWarning("Type '" + (type?.FullName ?? "<null>") + "' has no method '" + methodName + "'. This may introduce false positives.");
            }
            return retval;
        }

        /// <summary>
        /// Tries to find a type in the same assembly as an existing type with a well-known name.
        /// This is useful for discovering "companion" types.
        /// </summary>
        /// <param name="type">Type to use as a reference for its assembly</param>
        /// <param name="siblingTypeName">Full name of well-known companion type to look for in the same assembly</param>
        /// <returns>Companion type or null</returns>
        private static Type GetSiblingType(Type type, string siblingTypeName)
        {
            // Assembly.GetType returns null when the name is not found, so a missing sibling logs
            // a warning instead of throwing.
            var retval = type?.Assembly.GetType(siblingTypeName);
            if (retval == null)
            {
                Logging.LogWarning("Type '" + (type?.FullName ?? "<null>") + "' has no sibling type '" + siblingTypeName + "'. This may introduce false positives.");
            }
            return retval;
        }

        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            // Lazily yields the type itself first, then each base type up to System.Object; a null
            // type yields nothing.
            for (var current = type; current != null; current = current.BaseType)
            {
                yield return current;
            }
        }
    }
}
