/*
 * Binds, once per serializer type and only through reflection, the getters and methods needed to
 * inspect a Json.NET serializer's binder, its type-name-handling setting and its contract
 * resolver, and the contracts and properties that resolver produces. The contract and property
 * types are never referenced directly. They are found by full name in the assembly of the resolver
 * type, which is taken from the return type of the ContractResolver property. Each failed lookup
 * logs a warning and leaves its delegate null, and CanBindAccessors records whether every required
 * delegate was found. TryBindAccessor then wraps a serializer instance with these shared
 * delegates, and the nested factories wrap resolved contracts and their properties in the accessor
 * classes.
 */
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    public class JsonSerializerAccessorFactory
    {
        /// <summary>
        /// True only when IsFullyBound found every required delegate; set once at construction.
        /// </summary>
        public bool CanBindAccessors { get; }
        public Type JsonSerializerType { get; }
        /// <summary>
        /// Either the modern SerializationBinder getter or the legacy Binder getter may be missing,
        /// but IsFullyBound needs at least one of the two.
        /// </summary>
        private readonly Func<object, object> _jsonSerializerModernBinderAccessor;
        private readonly Func<object, object> _jsonSerializerLegacyBinderAccessor;
        private readonly Func<object, int> _jsonSerializerTypeNameHandlingAccessor;

        private readonly Func<object, object> _jsonSerializerContractResolverAccessor;
        private readonly Func<object, JsonContractResolverAccessor> _jsonSerializerContractResolverAccessorFactory;

        private readonly Func<object, Type, object> _jsonContractResolverResolveContractAccessor;
        private readonly Func<object, JsonContractTypeAccessor> _jsonContractAccessorFactory;
        private readonly Func<object, int?> _jsonContainerContractItemTypeNameHandlingAccessor;
        private readonly Func<object, IEnumerable> _jsonObjectContractPropertiesAccessor;
        private readonly Func<object, string, object> _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor;

        private readonly Func<object, JsonPropertyAccessor> _jsonPropertyAccessorFactory;
        private readonly Func<object, string> _jsonPropertyNameAccessor;
        private readonly Func<object, Type> _jsonPropertyTypeAccessor;
        private readonly Func<object, int?> _jsonPropertyTypeNameHandlingAccessor;
        private readonly Func<object, int?> _jsonPropertyItemTypeNameHandlingAccessor;
        /// <summary>
        /// Public instance members only; a lookup by name will not find non-public properties or
        /// methods.
        /// </summary>
        private const BindingFlags PublicInstance = BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// The factory lambdas assigned here read the delegate fields when they are invoked, not
        /// when they are created. So it does not matter that fields such as
        /// _jsonContractResolverResolveContractAccessor are assigned after them. IsFullyBound must
        /// run last because it reads every field.
        /// </summary>
        public JsonSerializerAccessorFactory(Type jsonSerializerType)
        {
            JsonSerializerType = jsonSerializerType;
            _jsonSerializerModernBinderAccessor = GetSerializationBinderAccessor(jsonSerializerType);
            _jsonSerializerLegacyBinderAccessor = GetBinderAccessor(jsonSerializerType);
            _jsonSerializerTypeNameHandlingAccessor = GetTypeNameHandlingAccessor(jsonSerializerType);
            // Also yields the resolver type, which every later contract and property lookup uses
            // to find sibling types. If the property is missing, that type is null and all those
            // lookups fail in turn.
            _jsonSerializerContractResolverAccessor = GetContractResolverAccessor(jsonSerializerType, out var jsonContractResolverType);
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
            CanBindAccessors = IsFullyBound(jsonSerializerType);
        }

        /// <summary>
        /// Always builds an accessor, even when binding was incomplete. The return value only
        /// reports CanBindAccessors, so a caller that ignores false gets an accessor whose missing
        /// delegates are null.
        /// </summary>
        public bool TryBindAccessor(object instance, out JsonSerializerAccessor jsonSerializerAccessor)
        {
            jsonSerializerAccessor = new JsonSerializerAccessor(instance, _jsonSerializerModernBinderAccessor, _jsonSerializerLegacyBinderAccessor,
                _jsonSerializerTypeNameHandlingAccessor, _jsonSerializerContractResolverAccessor, _jsonSerializerContractResolverAccessorFactory);
            return CanBindAccessors;
        }

        private Func<object, object> GetSerializationBinderAccessor(Type jsonSerializerType)
        {
            // Not required: a missing SerializationBinder property logs no warning, because the
            // legacy Binder can stand in for it.
            var methodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "SerializationBinder", requiredBind: false);
            if (methodInfo != null)
            {
                // Wraps the getter in a delegate that invokes it on the given serializer with no
                // arguments.
                return obj => methodInfo.Invoke(obj, new object[0]);
            }
            return null;
        }

        private Func<object, object> GetBinderAccessor(Type jsonSerializerType)
        {
            var methodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "Binder");
            if (methodInfo != null)
            {
                return obj => methodInfo.Invoke(obj, new object[0]);
            }
            return null;
        }

        private Func<object, int> GetTypeNameHandlingAccessor(Type jsonSerializerType)
        {
            var methodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "TypeNameHandling");
            if (methodInfo != null)
            {
                // The setting read from the serializer is cast to int, so callers receive a plain
                // number rather than the library's enum type.
                return obj => (int)methodInfo.Invoke(obj, new object[0]);
            }
            return null;
        }

        private Func<object, object> GetContractResolverAccessor(Type jsonSerializerType, out Type contractResolverType)
        {
            var methodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "ContractResolver");
            if (methodInfo != null)
            {
                // The declared return type of the ContractResolver getter, not the runtime type of
                // any resolver instance, decides which assembly sibling types are searched in.
                contractResolverType = methodInfo.ReturnType;
                return obj => methodInfo.Invoke(obj, new object[0]);
            }
            contractResolverType = null;
            return null;
        }

        private Func<object, Type, object> GetResolveContractAccessor(Type contractResolverType)
        {
            // A null resolver type gives a null lookup and a warning from GetMethodMethodInfo.
            var methodInfo = GetMethodMethodInfo(contractResolverType, "ResolveContract");
            if (methodInfo != null)
            {
                // Calls ResolveContract on a resolver instance with the given type and returns the
                // raw contract object.
                return (instance, type) => methodInfo.Invoke(instance, new object[] { type });
            }

            return null;
        }

        private Func<object, JsonContractTypeAccessor> CreateJsonContractTypeAccessorFactory()
        {
            // Null input gives null. Otherwise the instance's type chain is walked from most
            // derived upward, and the first recognised name decides the wrapper. For example, a
            // JsonObjectContract instance matches on its own type before reaching its
            // JsonContainerContract base. A container contract of another derived type falls
            // through to the JsonContainerContract case. A chain with neither name gives an
            // unknown-contract wrapper.
            return instance =>
            {
                if (instance == null)
                {
                    return null;
                }
                foreach (var type in GetInheritanceHierarchy(instance.GetType()))
                {
                    // We cannot just use 'is' operators for these cases, because we don't know the JsonContainerContract and 
                    // JsonObjectContract types. This is the set of types that we check for, ordered by inheritance.
                    switch (type.FullName)
                    {
                        case "Newtonsoft.Json.Serialization.JsonContainerContract":
                            return new JsonContainerContractAccessor(instance, _jsonContainerContractItemTypeNameHandlingAccessor);
                        case "Newtonsoft.Json.Serialization.JsonObjectContract":
                            return new JsonObjectContractAccessor(instance, _jsonContainerContractItemTypeNameHandlingAccessor, _jsonPropertyAccessorFactory,
                                _jsonObjectContractPropertiesAccessor, _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor);
                        default: break;
                    }
                }

                return new JsonUnknownContractAccessor(instance);
            };
        }

        private Func<object, int?> GetJsonContainerContractItemTypeNameHandlingAccessor(Type contractResolverType)
        {
            // Finds the contract type by full name in the resolver type's assembly; if that fails,
            // methodInfo is null and so is the returned delegate.
            var jsonContainerContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonContainerContract");
            var methodInfo = GetPropertyGetMethodInfo(jsonContainerContractType, "ItemTypeNameHandling");
            if (methodInfo != null)
            {
                return instance =>
                    {
                        // A null getter result maps to null; any other value is cast to a nullable
                        // int.
                        var itemTypeNameHandling = methodInfo.Invoke(instance, new object[0]);
                        if (itemTypeNameHandling == null)
                        {
                            return null;
                        }
                        return (int?)itemTypeNameHandling;
                    };
            }
            return null;
        }

        private Func<object, IEnumerable> GetJsonObjectContractProperties(Type contractResolverType)
        {
            var jsonObjectContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
            var methodInfo = GetPropertyGetMethodInfo(jsonObjectContractType, "Properties");
            if (methodInfo != null)
            {
                return obj => (IEnumerable)methodInfo.Invoke(obj, new object[0]);
            }
            return null;
        }

        private Func<object, string, object> GetJsonObjectCreatorParametersGetClosestMatchProperty(Type contractResolverType)
        {
            var jsonObjectContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
            var creatorParametersMethodInfo = GetPropertyGetMethodInfo(jsonObjectContractType, "CreatorParameters");
            // GetClosestMatchProperty is looked up on the return type of the CreatorParameters
            // getter. If that getter was not found, the type is null, and the method lookup logs a
            // warning and returns null.
            var getClosestMatchPropertyMethodInfo = GetMethodMethodInfo(creatorParametersMethodInfo?.ReturnType, "GetClosestMatchProperty");
            if (getClosestMatchPropertyMethodInfo != null && creatorParametersMethodInfo != null)
            {
                return (instance, parameterName) =>
                   {
                       // Each call first reads the instance's CreatorParameters collection, then
                       // asks that collection for the property closest to the given name.
                       var jsonPropertyCollection = creatorParametersMethodInfo.Invoke(instance, new object[0]);
                       return getClosestMatchPropertyMethodInfo.Invoke(jsonPropertyCollection, new[] { parameterName });
                   };
            }
            return null;
        }

        private Func<object, string> GetJsonPropertyNameAccessor(Type contractResolverType)
        {
            // JsonProperty is found as a sibling of the resolver type; this lookup and the next
            // three each repeat the same search.
            var jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            var methodInfo = GetPropertyGetMethodInfo(jsonPropertyType, "PropertyName");
            if (methodInfo != null)
            {
                return obj => (string)methodInfo.Invoke(obj, new object[0]);
            }
            return null;
        }

        private Func<object, Type> GetJsonPropertyTypeAccessor(Type contractResolverType)
        {
            var jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            var methodInfo = GetPropertyGetMethodInfo(jsonPropertyType, "PropertyType");
            if (methodInfo != null)
            {
                return obj => (Type)methodInfo.Invoke(obj, new object[0]);
            }
            return null;
        }

        private Func<object, int?> GetJsonPropertyTypeNameHandlingAccessor(Type contractResolverType)
        {
            var jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            var methodInfo = GetPropertyGetMethodInfo(jsonPropertyType, "TypeNameHandling");
            if (methodInfo != null)
            {
                return instance =>
                {
                    // Null maps to null; any other value becomes a nullable int, the same
                    // conversion used for item type-name handling.
                    var itemTypeNameHandling = methodInfo.Invoke(instance, new object[0]);
                    if (itemTypeNameHandling == null)
                    {
                        return null;
                    }
                    return (int?)itemTypeNameHandling;
                };
            }
            return null;
        }

        private Func<object, int?> GetJsonPropertyItemTypeNameHandlingAccessor(Type contractResolverType)
        {
            var jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            var methodInfo = GetPropertyGetMethodInfo(jsonPropertyType, "ItemTypeNameHandling");
            if (methodInfo != null)
            {
                return instance =>
                {
                    var itemTypeNameHandling = methodInfo.Invoke(instance, new object[0]);
                    if (itemTypeNameHandling == null)
                    {
                        return null;
                    }
                    return (int?)itemTypeNameHandling;
                };
            }
            return null;
        }

        private bool IsFullyBound(Type jsonSerializerType)
        {
            // Either binder getter is enough, but everything else must be present. The two factory
            // lambdas are never null here, because the constructor assigns them unconditionally.
            var fullyBound = (_jsonSerializerModernBinderAccessor != null || _jsonSerializerLegacyBinderAccessor != null)
                             && _jsonSerializerTypeNameHandlingAccessor != null
                             && _jsonSerializerContractResolverAccessor != null
                             && _jsonSerializerContractResolverAccessorFactory != null
                             && _jsonContractResolverResolveContractAccessor != null
                             && _jsonContractAccessorFactory != null
                             && _jsonContainerContractItemTypeNameHandlingAccessor != null
                             && _jsonObjectContractPropertiesAccessor != null
                             && _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor != null
                             && _jsonPropertyAccessorFactory != null
                             && _jsonPropertyNameAccessor != null
                             && _jsonPropertyTypeAccessor != null
                             && _jsonPropertyTypeNameHandlingAccessor != null
                             && _jsonPropertyItemTypeNameHandlingAccessor != null;
            if (!fullyBound)
            {
                // Binding failure is not fatal: the factory stays usable and only CanBindAccessors
                // becomes false.
                Logging.LogWarning($"Failed to fully bind to type '{jsonSerializerType?.FullName ?? "<null>"}'. This may introduce false positives.");
            }
            return fullyBound;
        }

        /// <summary>
        /// GetGetMethod(true) also returns a non-public getter of a public property. A null type, a
        /// missing property or a property without a getter all give null, with a warning only when
        /// requiredBind is true.
        /// </summary>
        private static MethodInfo GetPropertyGetMethodInfo(Type type, string propertyName, bool requiredBind = true, BindingFlags bindingFlags = PublicInstance)
        {
            var methodInfo = type
                ?.GetProperty(propertyName, bindingFlags)
                ?.GetGetMethod(true);
            if (methodInfo == null && requiredBind)
            {
                Logging.LogWarning($"Type '{type?.FullName ?? "<null>"}' has no property '{propertyName}'. This may introduce false positives.");
            }
            return methodInfo;
        }

        private static MethodInfo GetMethodMethodInfo(Type type, string methodName, bool requiredBind = true, BindingFlags bindingFlags = PublicInstance)
        {
            // Looks up by name only, with no parameter types. A null type or a missing method
            // gives null, with a warning only when requiredBind is true.
            var methodInfo = type?.GetMethod(methodName, bindingFlags);
            if (methodInfo == null && requiredBind)
            {
                Logging.LogWarning($"Type '{type?.FullName ?? "<null>"}' has no method '{methodName}'. This may introduce false positives.");
            }
            return methodInfo;
        }

        private static Type GetSiblingType(Type type, string siblingTypeName)
        {
            // Searches only the assembly that defines the given type, using the full type name; a
            // null type or no match gives null with a warning.
            var siblingType = type?.Assembly.GetType(siblingTypeName);
            if (siblingType == null)
            {
                Logging.LogWarning($"Type '{type?.FullName ?? "<null>"}' has no sibling type '{siblingTypeName}'. This may introduce false positives.");
            }
            return siblingType;
        }

        /// <remarks>This is not recursive, and we consider the order to be from most derived to least derived.</remarks>
        /// <returns>Type inheritance hierarchy.</returns>
        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            // Stops after the type whose BaseType is null, so for a class the last item yielded is
            // System.Object.
            for (var current = type; current != null; current = current.BaseType)
            {
                yield return current;
            }
        }
    }
}
