/*
 * Builds a set of reflection-based delegates, once per JSON.NET serializer type, that read the
 * serializer's binder, its type-name handling and its contract resolver, and then read the
 * contracts and properties that resolver returns. The constructor looks up each getter or method
 * by name. The declared type of the serializer's ContractResolver property serves as an anchor,
 * and the other contract types are found by full name in that type's assembly. The delegates are
 * handed to accessor wrapper objects: TryBindAccessor wraps a serializer instance, and its
 * resolver factory hands out contract accessors picked by walking each contract's runtime class
 * hierarchy. Any member that cannot be found leaves its delegate null and logs a warning, and
 * CanBindAccessors records whether every needed delegate was found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;
using NLog;
using ILogger = NLog.ILogger;

// ReSharper disable InconsistentNaming

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    // ReSharper disable InconsistentNaming
    /// <summary>
    /// Factory used to create helpers to access properties of the JSON.NET JsonSerializer class.  Because the names of members can change
    /// between different library versions, and because we want to access non-public members that require
    /// a lot of type knowledge, we always ask the factory for the correct accessors.  This factory allocates
    /// member accessors on construction from a MemberInfo type value.  This type is the type of the
    /// accessor we are accessing, for example JsonSerializer (notice the singular rather than plural here).
    /// </summary>
    public class JsonSerializerAccessorFactory
    {
        /// <summary>
        /// One static logger is shared by all instances, including the static lookup helpers, which
        /// log a warning for each member or type they fail to find.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("JsonSerializerAccessorFactory");
        /// <summary>
        /// Flag set passed to every lookup in this class, so only public instance members of the
        /// reflected types are considered.
        /// </summary>
        private const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;

        /// <summary>
        /// The modern and legacy binder getters are alternatives: IsFullyBound needs at least one
        /// of the two to be non-null, not both.
        /// </summary>
        private readonly Func<object, object> _jsonSerializerModernBinderAccessor;
        private readonly Func<object, object> _jsonSerializerLegacyBinderAccessor;
        private readonly Func<object, int> _jsonSerializerTypeNameHandlingAccessor;
        private readonly Func<object, object> _jsonSerializerContractResolverAccessor;
        /// <summary>
        /// Wraps a resolver instance together with the resolve-contract and contract-dispatch
        /// delegates, so the accessor that gets the resolver can go on to resolve contracts.
        /// </summary>
        private readonly Func<object, JsonContractResolverAccessor> _jsonSerializerContractResolverAccessorFactory;
        private readonly Func<object, Type, object> _jsonContractResolverResolveContractAccessor;
        /// <summary>
        /// Picks the contract accessor subtype for a resolved contract object by its runtime class;
        /// see CreateJsonContractTypeAccessorFactory.
        /// </summary>
        private readonly Func<object, JsonContractTypeAccessor> _jsonContractAccessorFactory;
        private readonly Func<object, int?> _jsonContainerContractItemTypeNameHandlingAccessor;
        private readonly Func<object, Type> _jsonArrayCollectionItemTypeAccessor;
        private readonly Func<object, Type> _jsonDictionaryKeyTypeAccessor;
        private readonly Func<object, Type> _jsonDictionaryValueTypeAccessor;
        private readonly Func<object, IEnumerable> _jsonObjectContractPropertiesAccessor;
        /// <summary>
        /// Takes an object contract and a parameter name and chains two reflected calls: the
        /// CreatorParameters getter, then GetClosestMatchProperty on its result.
        /// </summary>
        private readonly Func<object, string, object> _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor;
        private readonly Func<object, JsonPropertyAccessor> _jsonPropertyAccessorFactory;
        private readonly Func<object, string> _jsonPropertyNameAccessor;
        private readonly Func<object, Type> _jsonPropertyTypeAccessor;
        private readonly Func<object, int?> _jsonPropertyTypeNameHandlingAccessor;
        private readonly Func<object, int?> _jsonPropertyItemTypeNameHandlingAccessor;

        /// <summary>
        /// Does the the JSON member accessor factory fully bind?
        /// </summary>
        public bool CanBindAccessors { get; }

        /// <summary>
        /// The JSON Serializer type.
        /// </summary>
        public Type JsonSerializerType { get; }

        /// <summary>
        /// Create a new member accessor factory for the given JsonSerializer MemberInfo type.
        /// </summary>
        /// <param name="jsonSerializerType">JSON.NET JsonSerializer MemberInfo type.</param>
        public JsonSerializerAccessorFactory(Type jsonSerializerType)
        {
            JsonSerializerType = jsonSerializerType;
            // Each lookup stores null when its member is missing, so later steps and IsFullyBound
            // can tell what was found.
            _jsonSerializerModernBinderAccessor = GetSerializationBinderAccessor(jsonSerializerType);
            _jsonSerializerLegacyBinderAccessor = GetBinderAccessor(jsonSerializerType);
            _jsonSerializerTypeNameHandlingAccessor = GetTypeNameHandlingAccessor(jsonSerializerType);
            // The out parameter is the property's declared return type, and every contract lookup
            // below resolves sibling types through its assembly; if the property is missing it is
            // null and all of those lookups fail too.
            _jsonSerializerContractResolverAccessor = GetContractResolverAccessor(jsonSerializerType, out Type contractResolverType);
            // The lambda reads _jsonContractResolverResolveContractAccessor and
            // _jsonContractAccessorFactory when it is invoked, not when it is created, so it is
            // fine that those fields are assigned on the following lines; it only has to be
            // invoked after the constructor finishes.
            _jsonSerializerContractResolverAccessorFactory = instance => new JsonContractResolverAccessor(instance, _jsonContractResolverResolveContractAccessor, _jsonContractAccessorFactory);
            _jsonContractResolverResolveContractAccessor = GetResolveContractAccessor(contractResolverType);
            _jsonContractAccessorFactory = CreateJsonContractTypeAccessorFactory();
            _jsonContainerContractItemTypeNameHandlingAccessor = GetJsonContainerContractItemTypeNameHandlingAccessor(contractResolverType);
            _jsonArrayCollectionItemTypeAccessor = GetJsonContainerCollectionItemTypeAccessor(contractResolverType);
            _jsonDictionaryKeyTypeAccessor = GetJsonDictionaryKeyTypeAccessor(contractResolverType);
            _jsonDictionaryValueTypeAccessor = GetJsonDictionaryValueTypeAccessor(contractResolverType);
            _jsonObjectContractPropertiesAccessor = GetJsonObjectContractProperties(contractResolverType);
            _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor = GetJsonObjectCreatorParametersGetClosestMatchProperty(contractResolverType);
            // As with the resolver factory, the four property delegates are read when the lambda
            // runs, so assigning them afterwards is fine.
            _jsonPropertyAccessorFactory = instance => new JsonPropertyAccessor(instance, _jsonPropertyNameAccessor, _jsonPropertyTypeAccessor, _jsonPropertyTypeNameHandlingAccessor, _jsonPropertyItemTypeNameHandlingAccessor);
            _jsonPropertyNameAccessor = GetJsonPropertyNameAccessor(contractResolverType);
            _jsonPropertyTypeAccessor = GetJsonPropertyTypeAccessor(contractResolverType);
            _jsonPropertyTypeNameHandlingAccessor = GetJsonPropertyTypeNameHandlingAccessor(contractResolverType);
            _jsonPropertyItemTypeNameHandlingAccessor = GetJsonPropertyItemTypeNameHandlingAccessor(contractResolverType);

            // Must run after every field above is assigned, because it checks each of them for
            // null.
            CanBindAccessors = IsFullyBound(jsonSerializerType);
        }

        /// <summary>
        /// Try to bind accessor.
        /// </summary>
        /// <param name="instance">The instance from which to bind.</param>
        /// <param name="jsonSerializerAccessor">The accessor to bind.</param>
        /// <returns>True if we can bind, false otherwise.</returns>
        public bool TryBindAccessor(object instance, out JsonSerializerAccessor jsonSerializerAccessor)
        {
            // An accessor is built even when binding is incomplete, so callers always receive an
            // object; the returned flag tells them whether its delegates can all be relied on.
            jsonSerializerAccessor = new JsonSerializerAccessor(instance, _jsonSerializerModernBinderAccessor, _jsonSerializerLegacyBinderAccessor, _jsonSerializerTypeNameHandlingAccessor, _jsonSerializerContractResolverAccessor, _jsonSerializerContractResolverAccessorFactory);
            return CanBindAccessors;
        }

        private Func<object, object> GetSerializationBinderAccessor(Type jsonSerializerType)
        {
            // Looked up with requiredBind false, so a missing SerializationBinder is not logged;
            // the Binder lookup below is required, so its absence is logged even though
            // IsFullyBound accepts either one.
            var methodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "SerializationBinder", false, PublicInstance);
            if (methodInfo != null)
            {
                return obj => methodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, object> GetBinderAccessor(Type jsonSerializerType)
        {
            var methodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "Binder", true, PublicInstance);
            if (methodInfo != null)
            {
                return obj => methodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, int> GetTypeNameHandlingAccessor(Type jsonSerializerType)
        {
            var methodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "TypeNameHandling", true, PublicInstance);
            if (methodInfo != null)
            {
                // The boxed getter result is cast straight to int, so the property's value must
                // unbox as an int; a value that does not throws when the delegate is invoked, not
                // here.
                return obj => (int)methodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, object> GetContractResolverAccessor(Type jsonSerializerType, out Type contractResolverType)
        {
            var methodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "ContractResolver", true, PublicInstance);
            if (methodInfo != null)
            {
                // Keeps the getter's declared return type rather than the runtime type of any
                // resolver instance, because no instance exists yet at construction.
                contractResolverType = methodInfo.ReturnType;
                return obj => methodInfo.Invoke(obj, new object[] { });
            }

            contractResolverType = default;
            return default;
        }

        private Func<object, Type, object> GetResolveContractAccessor(Type contractResolverType)
        {

            var methodInfo = GetMethodMethodInfo(contractResolverType, "ResolveContract", true, PublicInstance);
            if (methodInfo != null)
            {
                // The type argument is passed through as the single parameter of ResolveContract,
                // and the contract object it returns is left untyped.
                return (instance, type) => methodInfo.Invoke(instance, new object[] { type });
            }

            return null;
        }

        private Func<object, JsonContractTypeAccessor> CreateJsonContractTypeAccessorFactory()
        {
            return instance =>
            {
                // A null contract yields a null accessor rather than an unknown-contract accessor.
                if (instance is null)
                {
                    return default;
                }

                // Walks from the runtime type up through its bases, and the first type whose full
                // name matches wins, so the most specific known contract is chosen. For example, a
                // class deriving from JsonArrayContract has an unmatched name of its own, then
                // matches JsonArrayContract before reaching its base JsonContainerContract.
                // Because matching is by name string, the library's types are recognised without a
                // compile-time reference to them.
                foreach (var currentType in GetInheritanceHierarchy(instance.GetType()))
                {
                    switch (currentType.FullName)
                    {
                        case "Newtonsoft.Json.Serialization.JsonArrayContract":
                            return new JsonArrayContractAccessor(instance, _jsonContainerContractItemTypeNameHandlingAccessor, _jsonArrayCollectionItemTypeAccessor);
                        case "Newtonsoft.Json.Serialization.JsonDictionaryContract":
                            return new JsonDictionaryContractAccessor(instance, _jsonContainerContractItemTypeNameHandlingAccessor, _jsonDictionaryKeyTypeAccessor, _jsonDictionaryValueTypeAccessor);
                        case "Newtonsoft.Json.Serialization.JsonContainerContract":
                            return new JsonContainerContractAccessor(instance, _jsonContainerContractItemTypeNameHandlingAccessor);
                        case "Newtonsoft.Json.Serialization.JsonObjectContract":
                            return new JsonObjectContractAccessor(instance, _jsonContainerContractItemTypeNameHandlingAccessor, _jsonPropertyAccessorFactory, _jsonObjectContractPropertiesAccessor, _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor);
                    }
                }

                // Reached when no type in the hierarchy matches any of the four names, for example
                // for a contract kind not listed in the switch.
                return new JsonUnknownContractAccessor(instance);
            };
        }

        private Func<object, int?> GetJsonContainerContractItemTypeNameHandlingAccessor(Type contractResolverType)
        {
            // A null resolver type or a missing sibling gives a null contractType, and
            // GetPropertyGetMethodInfo then returns null and logs a warning with the name
            // "<null>".
            var contractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonContainerContract");
            var methodInfo = GetPropertyGetMethodInfo(contractType, "ItemTypeNameHandling", true, PublicInstance);
            if (methodInfo != null)
            {
                return instance =>
                {
                    var value = methodInfo.Invoke(instance, new object[] { });
                    // A null property value maps to null; any other value is cast to int?.
                    return value is null ? default : (int?)value;
                };
            }

            return null;
        }

        private Func<object, Type> GetJsonContainerCollectionItemTypeAccessor(Type contractResolverType)
        {
            // The collection item type getter is looked up on JsonArrayContract, although the
            // container-level ItemTypeNameHandling above comes from its base
            // JsonContainerContract.
            var contractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonArrayContract");
            var methodInfo = GetPropertyGetMethodInfo(contractType, "CollectionItemType", true, PublicInstance);
            if (methodInfo != null)
            {
                return instance =>
                {
                    var value = methodInfo.Invoke(instance, new object[] { });
                    // A null item type is returned as null, so callers have to treat null as not
                    // known.
                    if (value is null)
                    {
                        return null;
                    }

                    return (Type)value;
                };
            }

            return null;
        }

        private Func<object, Type> GetJsonDictionaryKeyTypeAccessor(Type contractResolverType)
        {
            // Key and value type getters are both read from JsonDictionaryContract, each with its
            // own lookup and its own warning if missing.
            var contractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonDictionaryContract");
            var methodInfo = GetPropertyGetMethodInfo(contractType, "DictionaryKeyType", true, PublicInstance);
            if (methodInfo != null)
            {
                return instance =>
                {
                    var value = methodInfo.Invoke(instance, new object[] { });
                    if (value is null)
                    {
                        return null;
                    }

                    return (Type)value;
                };
            }

            return null;
        }

        private Func<object, Type> GetJsonDictionaryValueTypeAccessor(Type contractResolverType)
        {
            var contractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonDictionaryContract");
            var methodInfo = GetPropertyGetMethodInfo(contractType, "DictionaryValueType", true, PublicInstance);
            if (methodInfo != null)
            {
                return instance =>
                {
                    var value = methodInfo.Invoke(instance, new object[] { });
                    if (value is null)
                    {
                        return default;
                    }

                    return (Type)value;
                };
            }

            return null;
        }

        private Func<object, IEnumerable> GetJsonObjectContractProperties(Type contractResolverType)
        {
            var contractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
            var methodInfo = GetPropertyGetMethodInfo(contractType, "Properties", true, PublicInstance);
            if (methodInfo != null)
            {
                // The getter result is only cast to the non-generic IEnumerable, so callers
                // enumerate property objects without knowing their element type.
                return obj => (IEnumerable)methodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, string, object> GetJsonObjectCreatorParametersGetClosestMatchProperty(Type contractResolverType)
        {
            var contractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
            var creatorParametersMethodInfo = GetPropertyGetMethodInfo(contractType, "CreatorParameters", true, PublicInstance);
            // The parameter collection's type comes from the getter's declared return type; if
            // CreatorParameters is missing it is null, and the method lookup below fails and logs
            // a "<null>" type.
            var creatorParametersType = creatorParametersMethodInfo?.ReturnType;
            var getClosestMatchPropertyMethodInfo = GetMethodMethodInfo(creatorParametersType, "GetClosestMatchProperty", true, PublicInstance);

            // Both halves of the chain must be found, otherwise no delegate is made and
            // IsFullyBound reports failure.
            if (!(creatorParametersMethodInfo is null || getClosestMatchPropertyMethodInfo is null))
            {
                return ((instance, parameterName) =>
                {
                    // CreatorParameters is read again on every call, so each invocation sees the
                    // contract's current collection.
                    var creatorParametersValue = creatorParametersMethodInfo.Invoke(instance, new object[] { });
                    return getClosestMatchPropertyMethodInfo.Invoke(creatorParametersValue, new object[] { parameterName });
                });
            }

            return null;
        }

        private Func<object, string> GetJsonPropertyNameAccessor(Type contractResolverType)
        {
            // All four property accessors look up JsonProperty separately through the same
            // resolver assembly, so a missing JsonProperty type logs four sibling warnings.
            var contractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            var methodInfo = GetPropertyGetMethodInfo(contractType, "PropertyName", true, PublicInstance);
            if (methodInfo != null)
            {
                return obj => (string)methodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, Type> GetJsonPropertyTypeAccessor(Type contractResolverType)
        {
            var contractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            var methodInfo = GetPropertyGetMethodInfo(contractType, "PropertyType", true, PublicInstance);
            if (methodInfo != null)
            {
                // The cast to Type has no null check, so a null property type passes straight
                // through as null.
                return obj => (Type)methodInfo.Invoke(obj, new object[] { });
            }

            return null;
        }

        private Func<object, int?> GetJsonPropertyTypeNameHandlingAccessor(Type contractResolverType)
        {
            var contractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            var methodInfo = GetPropertyGetMethodInfo(contractType, "TypeNameHandling", true, PublicInstance);
            if (methodInfo != null)
            {
                return instance =>
                {
                    var value = methodInfo.Invoke(instance, new object[] { });
                    return value is null ? default : (int?)value;
                };
            }

            return null;
        }

        private Func<object, int?> GetJsonPropertyItemTypeNameHandlingAccessor(Type contractResolverType)
        {
            var contractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            var methodInfo = GetPropertyGetMethodInfo(contractType, "ItemTypeNameHandling", true, PublicInstance);
            if (methodInfo != null)
            {
                return instance =>
                {
                    var value = methodInfo.Invoke(instance, new object[] { });
                    return value is null ? default : (int?)value;
                };
            }

            return null;
        }

        private bool IsFullyBound(Type jsonSerializerType)
        {
            // The two binder getters are OR-ed, and every other delegate is required. The three
            // factory delegates are assigned unconditionally in the constructor, so the result
            // depends only on the reflected lookups.
            var isFullyBound = (_jsonSerializerModernBinderAccessor != null 
                               || _jsonSerializerLegacyBinderAccessor != null)
                               && _jsonSerializerTypeNameHandlingAccessor != null
                               && _jsonSerializerContractResolverAccessor != null
                               && _jsonSerializerContractResolverAccessorFactory != null
                               && _jsonContractResolverResolveContractAccessor != null
                               && _jsonContractAccessorFactory != null
                               && _jsonContainerContractItemTypeNameHandlingAccessor != null
                               && _jsonArrayCollectionItemTypeAccessor != null
                               && _jsonDictionaryKeyTypeAccessor != null
                               && _jsonDictionaryValueTypeAccessor != null
                               && _jsonObjectContractPropertiesAccessor != null
                               && _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor != null
                               && _jsonPropertyAccessorFactory != null
                               && _jsonPropertyNameAccessor != null
                               && _jsonPropertyTypeAccessor != null
                               && _jsonPropertyTypeNameHandlingAccessor != null
                               && _jsonPropertyItemTypeNameHandlingAccessor != null;

            if (!isFullyBound)
            {
                // The type name falls back to "<null>" so the warning can still be formatted when
                // the serializer type itself is null.
                var typeName = jsonSerializerType?.FullName is null ? "<null>" : jsonSerializerType.FullName;
                Logger.Warn($"Failed to fully bind to type '{typeName}'. This may introduce false positives.");
            }

            return isFullyBound;
        }

        private static MethodInfo GetPropertyGetMethodInfo(Type type,
            string propertyName,
            bool requiredBind = true,
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public)
        {
            // A null type short-circuits to a null property and so a null getter; with the default
            // flags, only public instance properties are searched.
            var propertyInfo = type?.GetProperty(propertyName, bindingFlags);
            // Passing true returns the getter even when it is not public, as long as the property
            // itself was found with the given binding flags.
            var methodInfo = propertyInfo?.GetGetMethod(true);
            // When requiredBind is false a missing getter is returned as null without a warning;
            // the caller still has to handle the null.
            if (methodInfo == null && requiredBind)
            {
                var typeName = type?.FullName is null ? "<null>" : type.FullName;
                Logger.Warn($"Type '{typeName}' has no property '{propertyName}'. This may introduce false positives.");
            }

            return methodInfo;
        }

        private static MethodInfo GetMethodMethodInfo(Type type,
            string methodName,
            bool requiredBind = true,
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public)
        {
            // Looks the method up by name and binding flags only, without a parameter list.
            var methodInfo = type?.GetMethod(methodName, bindingFlags);
            if (methodInfo == null && requiredBind)
            {
                var typeName = type?.FullName is null ? "<null>" : type.FullName;
                Logger.Warn($"Type '{typeName}' has no method '{methodName}'. This may introduce false positives.");
            }

            return methodInfo;
        }

        private static Type GetSiblingType(Type type, string siblingTypeName)
        {
            // Searches only the assembly that defines the given type, by namespace-qualified name.
            // For example, if the anchor type lives in the Newtonsoft.Json assembly,
            // "Newtonsoft.Json.Serialization.JsonArrayContract" is resolved from that same
            // assembly.
            var siblingType = type?.Assembly.GetType(siblingTypeName);
            if (siblingType == null)
            {
                var typeName = type?.FullName is null ? "<null>" : type.FullName;
                Logger.Warn($"Type '{typeName}' has no sibling type '{siblingTypeName}'. This may introduce false positives.");
            }

            return siblingType;
        }

        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            // Lazily yields the type itself, then each base type in turn, ending after
            // System.Object, whose BaseType is null; for a class C deriving from B it yields C, B,
            // object.
            for (var currentType = type; currentType != null; currentType = currentType.BaseType)
            {
                yield return currentType;
            }
        }
    }
}
