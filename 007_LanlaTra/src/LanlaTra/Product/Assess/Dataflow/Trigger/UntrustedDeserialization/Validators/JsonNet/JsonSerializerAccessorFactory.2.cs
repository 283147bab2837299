/*
 * Builds, once per serializer type, a set of reflection delegates that read settings and contract
 * metadata from a Json.NET-style serializer without a compile-time reference to it. The
 * constructor looks up property getters and methods on the serializer type, takes the
 * ContractResolver property's return type, and finds the contract and JsonProperty types by full
 * name in that type's assembly. TryBindAccessor wraps a serializer instance with these delegates;
 * the resolver accessor resolves contracts, and the contract factory picks an accessor by walking
 * the contract's class hierarchy. A failed lookup leaves its delegate null, logs a warning and
 * makes CanBindAccessors false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Logs;
using NLog;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    public class JsonSerializerAccessorFactory
    {
        /// <summary>
        /// Shared by the static lookup helpers, so each failed lookup logs one warning, once for
        /// each factory built.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(JsonSerializerAccessorFactory));
        /// <summary>
        /// Default flags for every property and method lookup; non-public or static members are
        /// never found through them.
        /// </summary>
        private const BindingFlags PublicInstance = BindingFlags.Public | BindingFlags.Instance;
        
        /// <summary>
        /// Two binder getters are kept: SerializationBinder is optional, and IsFullyBound only
        /// needs one of the two to resolve.
        /// </summary>
        private readonly Func<object, object> _jsonSerializerModernBinderAccessor;
        private readonly Func<object, object> _jsonSerializerLegacyBinderAccessor;
        /// <summary>
        /// Reads the serializer's TypeNameHandling value as an int, so callers compare against
        /// numeric values rather than the enum type.
        /// </summary>
        private readonly Func<object, int> _jsonSerializerTypeNameHandlingAccessor;
        private readonly Func<object, object> _jsonSerializerContractResolverAccessor;
        /// <summary>
        /// Wraps a resolver instance with the ResolveContract delegate and the contract factory, so
        /// resolved contracts come back as typed accessors.
        /// </summary>
        private readonly Func<object, JsonContractResolverAccessor> _jsonSerializerContractResolverAccessorFactory;

        private readonly Func<object, Type, object> _jsonContractResolverResolveContractAccessor;
        
        /// <summary>
        /// Turns a resolved contract object into the matching accessor subclass; built by
        /// CreateJsonContractTypeAccessorFactory.
        /// </summary>
        private readonly Func<object, JsonContractTypeAccessor> _jsonContractAccessorFactory;

        /// <summary>
        /// Nullable because a null result from the getter is handed on as null rather than
        /// converted.
        /// </summary>
        private readonly Func<object, int?> _jsonContainerContractItemTypeNameHandlingAccessor;
        private readonly Func<object, Type> _jsonArrayCollectionItemTypeAccessor;

        private readonly Func<object, Type> _jsonDictionaryKeyTypeAccessor;
        private readonly Func<object, Type> _jsonDictionaryValueTypeAccessor;

        private readonly Func<object, IEnumerable> _jsonObjectContractPropertiesAccessor;
        /// <summary>
        /// Takes a contract and a parameter name and returns whatever GetClosestMatchProperty finds
        /// in that contract's CreatorParameters.
        /// </summary>
        private readonly Func<object, string, object> _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor;

        /// <summary>
        /// Wraps each JsonProperty object with the four per-property getters below.
        /// </summary>
        private readonly Func<object, JsonPropertyAccessor> _jsonPropertyAccessorFactory;
        private readonly Func<object, string> _jsonPropertyNameAccessor;
        private readonly Func<object, Type> _jsonPropertyTypeAccessor;
        private readonly Func<object, int?> _jsonPropertyTypeNameHandlingAccessor;
        private readonly Func<object, int?> _jsonPropertyItemTypeNameHandlingAccessor;

        /// <summary>
        /// Set once by IsFullyBound at the end of the constructor; true only when every delegate
        /// the accessors use was resolved.
        /// </summary>
        public bool CanBindAccessors { get; }

        public Type JsonSerializerType { get; }

        /// <summary>
        /// A null type is accepted: each lookup then yields null, warnings are logged and
        /// CanBindAccessors ends up false.
        /// </summary>
        public JsonSerializerAccessorFactory(Type jsonSerializerType)
        {
            this.JsonSerializerType = jsonSerializerType;

            _jsonSerializerModernBinderAccessor = GetSerializationBinderAccessor(jsonSerializerType);
            _jsonSerializerLegacyBinderAccessor = GetBinderAccessor(jsonSerializerType);
            
            _jsonSerializerTypeNameHandlingAccessor = GetTypeNameHandlingAccessor(jsonSerializerType);
            // The resolver's declared return type is the anchor for every later sibling lookup, so
            // if this property is missing, all contract and JsonProperty delegates are null too.
            _jsonSerializerContractResolverAccessor = GetContractResolverAccessor(jsonSerializerType, out var contractResolverType);
            
            // The lambda reads the property getter fields when it runs, not when it is created, so
            // assigning those fields further down is fine as long as it is not called during
            // construction.
            _jsonPropertyAccessorFactory = instance =>
                new JsonPropertyAccessor(instance,
                    _jsonPropertyNameAccessor,
                    _jsonPropertyTypeAccessor,
                    _jsonPropertyTypeNameHandlingAccessor,
                    _jsonPropertyItemTypeNameHandlingAccessor);
            
            // Same late read as above: the ResolveContract delegate and contract factory are
            // assigned only after this line.
            _jsonSerializerContractResolverAccessorFactory = instance =>
                new JsonContractResolverAccessor(instance,
                    _jsonContractResolverResolveContractAccessor,
                    _jsonContractAccessorFactory);

            _jsonContractResolverResolveContractAccessor = GetResolveContractAccessor(contractResolverType);
            
            _jsonContractAccessorFactory = CreateJsonContractTypeAccessorFactory();
            
            _jsonContainerContractItemTypeNameHandlingAccessor = GetJsonContainerContractItemTypeNameHandlingAccessor(contractResolverType);
            _jsonArrayCollectionItemTypeAccessor = GetJsonContainerCollectionItemTypeAccessor(contractResolverType);
            
            _jsonDictionaryKeyTypeAccessor = GetJsonDictionaryKeyTypeAccessor(contractResolverType);
            _jsonDictionaryValueTypeAccessor = GetJsonDictionaryValueTypeAccessor(contractResolverType);
            
            _jsonObjectContractPropertiesAccessor = GetJsonObjectContractProperties(contractResolverType);
            _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor = GetJsonObjectCreatorParametersGetClosestMatchProperty(contractResolverType);

            _jsonPropertyNameAccessor = GetJsonPropertyNameAccessor(contractResolverType);
            _jsonPropertyTypeAccessor = GetJsonPropertyTypeAccessor(contractResolverType);
            _jsonPropertyTypeNameHandlingAccessor = GetJsonPropertyTypeNameHandlingAccessor(contractResolverType);
            _jsonPropertyItemTypeNameHandlingAccessor = GetJsonPropertyItemTypeNameHandlingAccessor(contractResolverType);

            // Must run last, because it checks every field assigned above.
            CanBindAccessors = IsFullyBound(jsonSerializerType);
        }

        /// <summary>
        /// The out accessor is always created, even when binding is incomplete; the return value
        /// tells the caller whether its null delegates make the results unreliable.
        /// </summary>
        public bool TryBindAccessor(object instance, out JsonSerializerAccessor jsonSerializerAccessor)
        {
            jsonSerializerAccessor = new JsonSerializerAccessor(instance,
                _jsonSerializerModernBinderAccessor,
                _jsonSerializerLegacyBinderAccessor,
                _jsonSerializerTypeNameHandlingAccessor,
                _jsonSerializerContractResolverAccessor,
                _jsonSerializerContractResolverAccessorFactory);
            
            return CanBindAccessors;
        }

        private Func<object, object> GetSerializationBinderAccessor(Type jsonSerializerType)
        {
            // Not required, so a serializer without this property logs nothing here; the legacy
            // Binder getter is the fallback.
            var method = GetPropertyGetMethodInfo(jsonSerializerType, "SerializationBinder", bindingFlags: PublicInstance, requiredBind: false);

            return method != null ? obj => method.Invoke(obj, Array.Empty<object>()) : (Func<object, object>) null;
        }

        private Func<object, object> GetBinderAccessor(Type jsonSerializerType)
        {
            var method = GetPropertyGetMethodInfo(jsonSerializerType, "Binder");

            return method != null ? obj => method.Invoke(obj, Array.Empty<object>()) : (Func<object, object>) null;
        }

        private Func<object, int> GetTypeNameHandlingAccessor(Type jsonSerializerType)
        {
            var method = GetPropertyGetMethodInfo(jsonSerializerType, "TypeNameHandling");

            // The boxed return value is cast straight to int on every call.
            return method != null ? obj => (int)method.Invoke(obj, Array.Empty<object>()) : (Func<object, int>) null;
        }

        private Func<object, object> GetContractResolverAccessor(Type jsonSerializerType, out Type contractResolverType)
        {
            var method = GetPropertyGetMethodInfo(jsonSerializerType, "ContractResolver");
            
            if (method != null)
            {
                // The declared return type, not the runtime type of a resolver instance, so
                // lookups target the assembly that declares the property type.
                contractResolverType = method.ReturnType;
                return obj => method.Invoke(obj, Array.Empty<object>());
            }

            contractResolverType = null;
            return null;
        }

        private Func<object, Type, object> GetResolveContractAccessor(Type contractResolverType)
        {
            var method = GetMethodMethodInfo(contractResolverType, "ResolveContract");

            // Each call boxes the requested Type into a one-element argument array for Invoke.
            return method != null ? (instance, type) => method.Invoke(instance, new object[] {type}) : (Func<object, Type, object>) null;
        }

        private Func<object, JsonContractTypeAccessor> CreateJsonContractTypeAccessorFactory()
        {
            // The returned lambda reads the accessor fields when it runs, so it sees values
            // assigned after this factory is created.
            return instance =>
            {
                // A null contract, such as one a resolver returned as null, gives a null accessor
                // instead of an unknown one.
                if (instance == null)
                {
                    return null;
                }

                // Walks from the runtime type up through its bases and returns on the first name
                // match, so a more derived match wins. If a type derived from JsonArrayContract
                // also has JsonContainerContract as a base, it gets the array accessor because the
                // array name is met first.
                foreach (var type in GetInheritanceHierarchy(instance.GetType()))
                {
                    // Compares by full name, so a contract from any loaded copy of the Json.NET
                    // assembly matches, not only the one the delegates were built from.
                    if (type.FullName == "Newtonsoft.Json.Serialization.JsonArrayContract")
                    {
                        return new JsonArrayContractAccessor(instance,
                            _jsonContainerContractItemTypeNameHandlingAccessor,
                            _jsonArrayCollectionItemTypeAccessor);
                    }
                    else if (type.FullName == "Newtonsoft.Json.Serialization.JsonDictionaryContract")
                    {
                        return new JsonDictionaryContractAccessor(instance,
                            _jsonContainerContractItemTypeNameHandlingAccessor,
                            _jsonDictionaryKeyTypeAccessor,
                            _jsonDictionaryValueTypeAccessor);
                    }
                    else if (type.FullName == "Newtonsoft.Json.Serialization.JsonContainerContract")
                    {
                        return new JsonContainerContractAccessor(instance,
                            _jsonContainerContractItemTypeNameHandlingAccessor);
                    }
                    else if (type.FullName == "Newtonsoft.Json.Serialization.JsonObjectContract")
                    {
                        return new JsonObjectContractAccessor(instance,
                            _jsonContainerContractItemTypeNameHandlingAccessor,
                            _jsonPropertyAccessorFactory,
                            _jsonObjectContractPropertiesAccessor,
                            _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor);
                    }
                }

                // Reached when no type in the hierarchy has any of the four names, including
                // contract types that do not derive from them.
                return new JsonUnknownContractAccessor(instance);
            };
        }

        private Func<object, int?> GetJsonContainerContractItemTypeNameHandlingAccessor(Type contractResolverType)
        {
            // Each getter below resolves its owning type through the resolver's assembly; a
            // missing type or property leaves the delegate null with a warning.
            var type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonContainerContract");
            var method = GetPropertyGetMethodInfo(type, "ItemTypeNameHandling");
            
            if (method != null)
            {
                return instance =>
                {
                    var value = method.Invoke(instance, Array.Empty<object>());
                    // A null result stays null; any other result is cast to int.
                    return value == null ? (int?) null : (int) value;
                };
            }

            return null;
        }

        private Func<object, Type> GetJsonContainerCollectionItemTypeAccessor(Type contractResolverType)
        {
            var type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonArrayContract");
            var method = GetPropertyGetMethodInfo(type, "CollectionItemType");

            if (method != null)
            {
                return instance =>
                {
                    var value = method.Invoke(instance, Array.Empty<object>());
                    // The result is cast to Type, with null passed through unchanged.
                    return value == null ? null : (Type) value;
                };
            }

            return null;
        }

        private Func<object, Type> GetJsonDictionaryKeyTypeAccessor(Type contractResolverType)
        {
            var type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonDictionaryContract");
            var method = GetPropertyGetMethodInfo(type, "DictionaryKeyType");
            
            if (method != null)
            {
                return instance =>
                {
                    var value = method.Invoke(instance, Array.Empty<object>());
                    return value == null ? null : (Type) value;
                };
            }

            return null;
        }
        
        private Func<object, Type> GetJsonDictionaryValueTypeAccessor(Type contractResolverType)
        {
            var type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonDictionaryContract");
            var method = GetPropertyGetMethodInfo(type, "DictionaryValueType");
            
            if (method != null)
            {
                return instance =>
                {
                    var value = method.Invoke(instance, Array.Empty<object>());
                    return value == null ? null : (Type) value;
                };
            }

            return null;
        }
        
        private Func<object, IEnumerable> GetJsonObjectContractProperties(Type contractResolverType)
        {
            var type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
            var method = GetPropertyGetMethodInfo(type, "Properties");
            
            // The result is treated as a non-generic IEnumerable, so callers get plain objects
            // that they wrap with the property accessor factory.
            return method != null ? obj => (IEnumerable)method.Invoke(obj, Array.Empty<object>()) : (Func<object, IEnumerable>) null;
        }

        private Func<object, string, object> GetJsonObjectCreatorParametersGetClosestMatchProperty(Type contractResolverType)
        {
            var type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
            var creatorParametersMethodInfo =
                GetPropertyGetMethodInfo(type, "CreatorParameters");

            var getClosestMatchPropertyMethodInfo =
                GetMethodMethodInfo(creatorParametersMethodInfo?.ReturnType, "GetClosestMatchProperty");

            // Both lookups must succeed; either one missing leaves the delegate null, which alone
            // makes CanBindAccessors false.
            if (getClosestMatchPropertyMethodInfo != null)
            {
                if (creatorParametersMethodInfo != null)
                {
                    return (instance, parameterName) =>
                    {
                        // The collection is read again on every call instead of being cached, so
                        // each lookup sees the contract's current parameters.
                        var jsonPropertyCollection = creatorParametersMethodInfo.Invoke(instance, Array.Empty<object>()); 
                        return getClosestMatchPropertyMethodInfo.Invoke(jsonPropertyCollection,
                            new object[] {parameterName});
                    };
                }
            }

            return null;
        }

        private Func<object, string> GetJsonPropertyNameAccessor(Type contractResolverType)
        {
            var type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            // The four JsonProperty getters below each repeat the sibling lookup for the same type
            // name; each failure logs its own warning.
            var method = GetPropertyGetMethodInfo(type, "PropertyName");

            return method != null ? obj => (string)method.Invoke(obj, Array.Empty<object>()) : (Func<object, string>) null;
        }
        
        private Func<object, Type> GetJsonPropertyTypeAccessor(Type contractResolverType)
        {
            var type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            var method = GetPropertyGetMethodInfo(type, "PropertyType");

            return method != null ? obj => (Type) method.Invoke(obj, Array.Empty<object>()) : (Func<object, Type>) null;
        }
       
        private Func<object, int?> GetJsonPropertyTypeNameHandlingAccessor(Type contractResolverType)
        {
            var type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            var method = GetPropertyGetMethodInfo(type, "TypeNameHandling");
            
            if (method != null)
            {
                return instance =>
                {
                    var value = method.Invoke(instance, Array.Empty<object>());
                    // A null result from the getter stays null; other values are cast to int.
                    return value == null ? (int?) null : (int) value;
                };
            }

            return null;
        }
        
        private Func<object, int?> GetJsonPropertyItemTypeNameHandlingAccessor(Type contractResolverType)
        {
            var type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            var method = GetPropertyGetMethodInfo(type, "ItemTypeNameHandling");
            
            if (method != null)
            {
                return instance =>
                {
                    var value = method.Invoke(instance, Array.Empty<object>());
                    return value == null ? (int?) null : (int) value;
                };
            }

            return null;
        }

        private bool IsFullyBound(Type jsonSerializerType)
        {
            // The binder check is an either-or pair; every other delegate is individually
            // required. Both factory lambdas are never null, so the result depends on the
            // reflected lookups.
            if ((_jsonSerializerModernBinderAccessor == null && _jsonSerializerLegacyBinderAccessor == null) 
                            || _jsonSerializerTypeNameHandlingAccessor == null
                            || _jsonSerializerContractResolverAccessor == null
                            || _jsonSerializerContractResolverAccessorFactory == null
                            || _jsonContractResolverResolveContractAccessor == null
                            || _jsonContractAccessorFactory == null
                            || _jsonContainerContractItemTypeNameHandlingAccessor == null
                            || _jsonArrayCollectionItemTypeAccessor == null
                            || _jsonDictionaryKeyTypeAccessor == null
                            || _jsonDictionaryValueTypeAccessor == null
                            || _jsonObjectContractPropertiesAccessor == null
                            || _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor == null
                            || _jsonPropertyAccessorFactory == null
                            || _jsonPropertyNameAccessor == null 
                            || _jsonPropertyTypeAccessor == null 
                            || _jsonPropertyTypeNameHandlingAccessor == null 
                            || _jsonPropertyItemTypeNameHandlingAccessor == null)
            {
                // Logged once per factory; the delegates that did resolve are still used.
                Logger.Warn($"Failed to fully bind to type '{jsonSerializerType?.FullName ?? "<null>"}'. This may introduce false positives.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The lookup uses the given flags, but GetGetMethod(true) also returns a non-public getter
        /// of a property found that way. A null type or missing property returns null, logging a
        /// warning only when requiredBind is true.
        /// </summary>
        private static MethodInfo GetPropertyGetMethodInfo(Type type, string propertyName, bool requiredBind = true, BindingFlags bindingFlags = PublicInstance)
        {
            PropertyInfo propertyInfo = type?.GetProperty(propertyName, bindingFlags);
            var methodInfo = propertyInfo?.GetGetMethod(true);
            
            if (methodInfo == null && requiredBind)
            {
                Logger.Warn($"Type '{type?.FullName ?? "<null>"}' has no property '{propertyName}'. This may introduce false positives.");
            }

            return methodInfo;
        }
        
        private static MethodInfo GetMethodMethodInfo(Type type, string methodName, bool requiredBind = true, BindingFlags bindingFlags = PublicInstance)
        {
            // Finds the method by name alone; a null type gives null through the null-conditional.
            var methodInfo = type?.GetMethod(methodName, bindingFlags);

            if (methodInfo == null && requiredBind)
            {
                Logger.Warn($"Type '{type?.FullName ?? "<null>"}' has no method '{methodName}'. This may introduce false positives.");
            }

            return methodInfo;
        }

        /// <summary>
        /// Looks the name up in the assembly that declares the given type, so contract types are
        /// found beside the resolver type without being referenced at compile time.
        /// </summary>
        private static Type GetSiblingType(Type type, string siblingTypeName)
        {
            // Assembly.GetType with a single argument returns null when the name is not found,
            // which leads to the warning below.
            var siblingType = type?.Assembly.GetType(siblingTypeName);

            if (siblingType == null)
            {
                Logger.Warn($"Type '{type?.FullName ?? "<null>"}' has no sibling type '{siblingTypeName}'. This may introduce false positives.");
            }

            return siblingType;
        }

        /// <summary>
        /// Lazily yields the type itself first, then each base type, ending after System.Object,
        /// whose BaseType is null. A null start yields nothing.
        /// </summary>
        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            for (var cType = type; cType != null; cType = cType.BaseType)
                yield return cType;
        }
    }
}
