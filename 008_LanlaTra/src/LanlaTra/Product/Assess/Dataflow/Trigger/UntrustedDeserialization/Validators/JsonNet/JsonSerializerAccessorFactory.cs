/*
 * Builds, once per serializer type, a set of reflection delegates that read settings from a
 * Json.NET serializer and its contract objects without a compile-time reference to that library.
 * The constructor finds getters on the serializer type and takes the declared return type of its
 * ContractResolver property as an anchor. It then looks up the contract and property types by full
 * name in that type's assembly. The delegates go to accessor wrappers: TryBindAccessor wraps a
 * serializer instance, the resolver wrapper resolves contracts, and the contract factory picks an
 * array, dictionary, container, object or unknown wrapper by walking the contract's base types. A
 * failed lookup leaves its delegate null and logs a warning, and CanBindAccessors records whether
 * every required delegate was found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    /// <summary>
    /// All delegates are fixed in the constructor and nothing changes afterwards, so one factory
    /// serves every serializer instance of the type it was built for.
    /// </summary>
    public class JsonSerializerAccessorFactory
    {
        /// <summary>
        /// Members are searched as public instance members, though GetPropertyGetMethodInfo still
        /// accepts a non-public getter on a public property.
        /// </summary>
        private const BindingFlags PublicInstance = BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// Static logger shared by every factory; each failed lookup writes one warning through it.
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("JsonSerializerAccessorFactory");

        /// <summary>
        /// May stay null without failing the binding as long as the legacy Binder getter was found;
        /// see IsFullyBound.
        /// </summary>
        private readonly Func<object, object> _jsonSerializerModernBinderAccessor;
        private readonly Func<object, object> _jsonSerializerLegacyBinderAccessor;
        /// <summary>
        /// Yields the serializer's TypeNameHandling as its underlying int, unboxed from the enum
        /// value that reflection returns.
        /// </summary>
        private readonly Func<object, int> _jsonSerializerTypeNameHandlingAccessor;
        private readonly Func<object, object> _jsonSerializerContractResolverAccessor;
        /// <summary>
        /// Wraps a resolver instance together with the ResolveContract delegate and the contract
        /// factory, so contracts it resolves come back as typed accessors.
        /// </summary>
        private readonly Func<object, JsonContractResolverAccessor> _jsonSerializerContractResolverAccessorFactory;

        /// <summary>
        /// Takes a resolver instance and the Type to resolve, and returns the raw contract object.
        /// </summary>
        private readonly Func<object, Type, object> _jsonContractResolverResolveContractAccessor;

        private readonly Func<object, JsonContractTypeAccessor> _jsonContractAccessorFactory;

        /// <summary>
        /// Each delegate here takes a contract instance as its object argument and passes a null
        /// member value through as null.
        /// </summary>
        private readonly Func<object, int?> _jsonContainerContractItemTypeNameHandlingAccessor;
        private readonly Func<object, Type> _jsonArrayCollectionItemTypeAccessor;
        private readonly Func<object, Type> _jsonDictionaryKeyTypeAccessor;
        private readonly Func<object, Type> _jsonDictionaryValueTypeAccessor;
        private readonly Func<object, IEnumerable> _jsonObjectContractPropertiesAccessor;
        private readonly Func<object, string, object> _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor;

        /// <summary>
        /// Wraps a JsonProperty instance with the four property delegates declared below it.
        /// </summary>
        private readonly Func<object, JsonPropertyAccessor> _jsonPropertyAccessorFactory;
        private readonly Func<object, string> _jsonPropertyNameAccessor;
        private readonly Func<object, Type> _jsonPropertyTypeAccessor;
        private readonly Func<object, int?> _jsonPropertyTypeNameHandlingAccessor;
        private readonly Func<object, int?> _jsonPropertyItemTypeNameHandlingAccessor;

        /// <summary>
        /// Computed once, after every delegate field has been assigned.
        /// </summary>
        public bool CanBindAccessors { get; }
        public Type JsonSerializerType { get; }

        /// <summary>
        /// jsonSerializerType may be null; every lookup then returns null, most of them log a
        /// warning, and CanBindAccessors ends up false.
        /// </summary>
        public JsonSerializerAccessorFactory(Type jsonSerializerType)
        {
            JsonSerializerType = jsonSerializerType;

            _jsonSerializerModernBinderAccessor = GetSerializationBinderAccessor(jsonSerializerType);
            _jsonSerializerLegacyBinderAccessor = GetBinderAccessor(jsonSerializerType);
            _jsonSerializerTypeNameHandlingAccessor = GetTypeNameHandlingAccessor(jsonSerializerType);
            // The out value is the getter's declared return type, not the runtime type of any
            // resolver; when the property is missing it is null, and every sibling lookup below
            // then fails with a warning.
            _jsonSerializerContractResolverAccessor = GetContractResolverAccessor(jsonSerializerType, out Type contractResolverType);

            // The lambda reads the resolve and contract-factory fields through this when it runs,
            // not when it is created, so it sees the values assigned on the following lines even
            // though they are still null here.
            _jsonSerializerContractResolverAccessorFactory = instance => new JsonContractResolverAccessor(instance,
                _jsonContractResolverResolveContractAccessor,
                _jsonContractAccessorFactory);

            _jsonContractResolverResolveContractAccessor = GetResolveContractAccessor(contractResolverType);

            // The contract factory reads the container, dictionary, object and property fields the
            // same deferred way.
            _jsonContractAccessorFactory = CreateJsonContractTypeAccessorFactory();

            _jsonContainerContractItemTypeNameHandlingAccessor = GetJsonContainerContractItemTypeNameHandlingAccessor(contractResolverType);
            _jsonArrayCollectionItemTypeAccessor = GetJsonContainerCollectionItemTypeAccessor(contractResolverType);
            _jsonDictionaryKeyTypeAccessor = GetJsonDictionaryKeyTypeAccessor(contractResolverType);
            _jsonDictionaryValueTypeAccessor = GetJsonDictionaryValueTypeAccessor(contractResolverType);
            _jsonObjectContractPropertiesAccessor = GetJsonObjectContractProperties(contractResolverType);
            _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor = GetJsonObjectCreatorParametersGetClosestMatchProperty(contractResolverType);

            // Same deferred reading: the four property delegates are assigned just below and read
            // only when a property accessor is actually built.
            _jsonPropertyAccessorFactory = instance => new JsonPropertyAccessor(instance,
                _jsonPropertyNameAccessor,
                _jsonPropertyTypeAccessor,
                _jsonPropertyTypeNameHandlingAccessor,
                _jsonPropertyItemTypeNameHandlingAccessor);

            _jsonPropertyNameAccessor = GetJsonPropertyNameAccessor(contractResolverType);
            _jsonPropertyTypeAccessor = GetJsonPropertyTypeAccessor(contractResolverType);
            _jsonPropertyTypeNameHandlingAccessor = GetJsonPropertyTypeNameHandlingAccessor(contractResolverType);
            _jsonPropertyItemTypeNameHandlingAccessor = GetJsonPropertyItemTypeNameHandlingAccessor(contractResolverType);

            // Runs last because it checks every field set above; calling it earlier would see null
            // delegates and report a failed binding.
            CanBindAccessors = IsFullyBound(jsonSerializerType);
        }

        /// <summary>
        /// Always builds the accessor, even when binding is incomplete, and reports completeness
        /// only through the return value; an accessor returned with false carries null delegates
        /// for the missing members.
        /// </summary>
        public bool TryBindAccessor(object instance, out JsonSerializerAccessor jsonSerializerAccessor)
        {
            jsonSerializerAccessor = new JsonSerializerAccessor(
                instance,
                _jsonSerializerModernBinderAccessor,
                _jsonSerializerLegacyBinderAccessor,
                _jsonSerializerTypeNameHandlingAccessor,
                _jsonSerializerContractResolverAccessor,
                _jsonSerializerContractResolverAccessorFactory);

            return CanBindAccessors;
        }

        /// <summary>
        /// requiredBind is false, so a type that offers only Binder logs no warning for this
        /// getter.
        /// </summary>
        private Func<object, object> GetSerializationBinderAccessor(Type jsonSerializerType)
        {
            if (GetPropertyGetMethodInfo(jsonSerializerType, "SerializationBinder", false, PublicInstance) is MethodInfo methodInfo)
            {
                // Each call invokes the getter through reflection with an empty argument array;
                // nothing is cached per instance.
                return obj => methodInfo.Invoke(obj, new object[0]);
            }

            return null;
        }

        private Func<object, object> GetBinderAccessor(Type jsonSerializerType)
        {
            if (GetPropertyGetMethodInfo(jsonSerializerType, "Binder", true, PublicInstance) is MethodInfo methodInfo)
            {
                return obj => methodInfo.Invoke(obj, new object[0]);
            }

            return null;
        }

        private Func<object, int> GetTypeNameHandlingAccessor(Type jsonSerializerType)
        {
            if (GetPropertyGetMethodInfo(jsonSerializerType, "TypeNameHandling", true, PublicInstance) is MethodInfo methodInfo)
            {
                // The boxed enum unboxes as int because the enum's underlying type is int.
                return obj => (int)methodInfo.Invoke(obj, new object[0]);
            }

            return null;
        }

        private Func<object, object> GetContractResolverAccessor(Type jsonSerializerType, out Type contractResolverType)
        {
            // Uses the default arguments, so this lookup is required and warns when the property
            // is absent.
            if (GetPropertyGetMethodInfo(jsonSerializerType, "ContractResolver") is MethodInfo methodInfo)
            {
                contractResolverType = methodInfo.ReturnType;
                return obj => methodInfo.Invoke(obj, new object[0]);
            }

            contractResolverType = default;
            return null;
        }

        private Func<object, Type, object> GetResolveContractAccessor(Type contractResolverType)
        {
            if (GetMethodMethodInfo(contractResolverType, "ResolveContract", true, PublicInstance) is MethodInfo methodInfo)
            {
                // The target Type is passed as the single argument, and the contract object is
                // returned as it comes back from Invoke.
                return (instance, type) => methodInfo.Invoke(instance, new object[] { type });
            }

            return null;
        }

        private Func<object, JsonContractTypeAccessor> CreateJsonContractTypeAccessorFactory()
        {
            return instance =>
            {
                // A null contract yields null rather than an unknown-contract wrapper, so wrappers
                // and callers have to handle null.
                if (instance is null)
                {
                    return null;
                }

                // The walk starts at the runtime type and moves toward object, so the first match
                // is the most derived known name: a JsonArrayContract instance matches its own
                // name before reaching its base JsonContainerContract, and a subclass of
                // JsonObjectContract matches on the second step. The order of the case labels has
                // no effect.
                foreach (var typeHierarchy in GetInheritanceHierarchy(instance.GetType()))
                {
                    switch (typeHierarchy.FullName)
                    {
                        case "Newtonsoft.Json.Serialization.JsonArrayContract":
                            return new JsonArrayContractAccessor(instance,
                                _jsonContainerContractItemTypeNameHandlingAccessor,
                                _jsonArrayCollectionItemTypeAccessor);

                        case "Newtonsoft.Json.Serialization.JsonDictionaryContract":
                            return new JsonDictionaryContractAccessor(instance,
                                _jsonContainerContractItemTypeNameHandlingAccessor,
                                _jsonDictionaryKeyTypeAccessor,
                                _jsonDictionaryValueTypeAccessor);

                        // Reached for a container contract whose chain holds neither the array nor
                        // the dictionary name before this one.
                        case "Newtonsoft.Json.Serialization.JsonContainerContract":
                            return new JsonContainerContractAccessor(instance,
                                _jsonContainerContractItemTypeNameHandlingAccessor);

                        case "Newtonsoft.Json.Serialization.JsonObjectContract":
                            return new JsonObjectContractAccessor(instance,
                                _jsonContainerContractItemTypeNameHandlingAccessor,
                                _jsonPropertyAccessorFactory,
                                _jsonObjectContractPropertiesAccessor,
                                _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor);

                        default:
                            // An unlisted name moves the walk on to the next base type.
                            continue;
                    }
                }

                // Reached when no type in the chain carries any of the four listed names.
                return new JsonUnknownContractAccessor(instance);
            };
        }

        private Func<object, int?> GetJsonContainerContractItemTypeNameHandlingAccessor(Type contractResolverType)
        {
            // The getter comes from JsonContainerContract, and the same delegate is handed to the
            // array, dictionary, container and object wrappers, so it is invoked on instances of
            // types that inherit this getter.
            Type jsonContainerContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonContainerContract");
            if (GetPropertyGetMethodInfo(jsonContainerContractType, "ItemTypeNameHandling") is MethodInfo methodInfo)
            {
                return instance =>
                {
                    // The getter yields a nullable value, so Invoke returns null when it is unset
                    // and a boxed enum otherwise; the switch keeps null and unboxes the rest to
                    // int.
                    var result = methodInfo.Invoke(instance, new object[0]);
                    return result switch
                    {
                        null => null,
                        _ => (int)result
                    };
                };
            }

            return null;
        }

        private Func<object, Type> GetJsonContainerCollectionItemTypeAccessor(Type contractResolverType)
        {
            // Despite the variable name, this holds the array contract type.
            var jsonContainerContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonArrayContract");

            // requiredBind: true repeats the default.
            if (GetPropertyGetMethodInfo(jsonContainerContractType, "CollectionItemType", requiredBind: true) is MethodInfo methodInfo)
            {
                return instance =>
                {
                    var result = methodInfo.Invoke(instance, new object[0]);
                    // null stays null; any other result is cast to Type.
                    return result switch
                    {
                        null => null,
                        _ => (Type)result
                    };
                };
            }

            return null;
        }

        private Func<object, Type> GetJsonDictionaryKeyTypeAccessor(Type contractResolverType)
        {
            // The key and value getters each search the same sibling type, so a missing dictionary
            // contract type logs its warning twice.
            Type jsonContainerContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonDictionaryContract");
            if (GetPropertyGetMethodInfo(jsonContainerContractType, "DictionaryKeyType") is MethodInfo methodInfo)
            {
                return instance =>
                {
                    var result = methodInfo.Invoke(instance, new object[0]);
                    return result switch
                    {
                        null => null,
                        _ => (Type)result
                    };
                };
            }

            return null;
        }

        private Func<object, Type> GetJsonDictionaryValueTypeAccessor(Type contractResolverType)
        {
            Type jsonContainerContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonDictionaryContract");
            if (GetPropertyGetMethodInfo(jsonContainerContractType, "DictionaryValueType") is MethodInfo methodInfo)
            {
                return instance =>
                {
                    var result = methodInfo.Invoke(instance, new object[0]);
                    return result switch
                    {
                        null => null,
                        _ => (Type)result
                    };
                };
            }

            return null;
        }

        private Func<object, IEnumerable> GetJsonObjectContractProperties(Type contractResolverType)
        {
            Type jsonObjectContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
            if (GetPropertyGetMethodInfo(jsonObjectContractType, "Properties") is MethodInfo methodInfo)
            {
                // The cast lets the delegate return whatever collection type the Properties getter
                // declares.
                return obj => (IEnumerable)methodInfo.Invoke(obj, new object[0]);
            }

            return null;
        }

        private Func<object, string, object> GetJsonObjectCreatorParametersGetClosestMatchProperty(Type contractResolverType)
        {
            Type jsonObjectContractType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
            // The declared return type of this getter is where GetClosestMatchProperty is
            // searched.
            MethodInfo creatorParametersMethodInfo = GetPropertyGetMethodInfo(jsonObjectContractType, "CreatorParameters");
            // Without a CreatorParameters getter the type passed here is null, so this lookup also
            // returns null and logs a second warning.
            MethodInfo getClosestMatchPropertyMethodInfo = GetMethodMethodInfo(creatorParametersMethodInfo?.ReturnType, "GetClosestMatchProperty");
            if (getClosestMatchPropertyMethodInfo is not null && creatorParametersMethodInfo is not null)
            {
                return (instance, parameterName) =>
                {
                    // Two reflection calls per use: fetch the parameter collection from the
                    // contract, then ask it for the entry matching parameterName.
                    var creatorParameters = creatorParametersMethodInfo.Invoke(instance, new object[0]);
                    return getClosestMatchPropertyMethodInfo.Invoke(creatorParameters, new object[] { parameterName });
                };
            }

            return null;
        }

        private Func<object, string> GetJsonPropertyNameAccessor(Type contractResolverType)
        {
            Type jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            if (GetPropertyGetMethodInfo(jsonPropertyType, "PropertyName") is MethodInfo methodInfo)
            {
                // The name comes back as a string cast; a null name stays null.
                return obj => (string)methodInfo.Invoke(obj, new object[0]);
            }

            return null;
        }

        private Func<object, Type> GetJsonPropertyTypeAccessor(Type contractResolverType)
        {
            Type jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            if (GetPropertyGetMethodInfo(jsonPropertyType, "PropertyType") is MethodInfo methodInfo)
            {
                return obj => (Type)methodInfo.Invoke(obj, new object[0]);
            }

            return null;
        }

        private Func<object, int?> GetJsonPropertyTypeNameHandlingAccessor(Type contractResolverType)
        {
            Type jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            if (GetPropertyGetMethodInfo(jsonPropertyType, "TypeNameHandling") is MethodInfo methodInfo)
            {
                return instance =>
                {
                    // Handled like ItemTypeNameHandling: null when unset, otherwise the enum
                    // unboxed to int.
                    var result = methodInfo.Invoke(instance, new object[0]);
                    return result switch
                    {
                        null => null,
                        _ => (int)result
                    };
                };
            }

            return null;
        }

        private Func<object, int?> GetJsonPropertyItemTypeNameHandlingAccessor(Type contractResolverType)
        {
            Type jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
            if (GetPropertyGetMethodInfo(jsonPropertyType, "ItemTypeNameHandling") is MethodInfo methodInfo)
            {
                return instance =>
                {
                    var result = methodInfo.Invoke(instance, new object[0]);
                    return result switch
                    {
                        null => null,
                        _ => (int)result
                    };
                };
            }

            return null;
        }

        /// <summary>
        /// Only the binder pair is optional as a pair; every other delegate is required on its own.
        /// </summary>
        private bool IsFullyBound(Type jsonSerializerType)
        {
            // && binds tighter than ||, so the binder part fails only when both getters are
            // missing: a null modern binder with a legacy one present passes, while both null
            // fails whatever the rest holds.
            if (_jsonSerializerModernBinderAccessor is null
               && _jsonSerializerLegacyBinderAccessor is null
               || _jsonSerializerTypeNameHandlingAccessor is null
               || _jsonSerializerContractResolverAccessor is null
               || _jsonSerializerContractResolverAccessorFactory is null
               || _jsonContractResolverResolveContractAccessor is null
               || _jsonContractAccessorFactory is null
               || _jsonContainerContractItemTypeNameHandlingAccessor is null
               || _jsonArrayCollectionItemTypeAccessor is null
               || _jsonDictionaryKeyTypeAccessor is null
               || _jsonDictionaryValueTypeAccessor is null
               || _jsonObjectContractPropertiesAccessor is null
               || _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor is null
               || _jsonPropertyAccessorFactory is null
               || _jsonPropertyNameAccessor is null
               || _jsonPropertyTypeAccessor is null
               || _jsonPropertyTypeNameHandlingAccessor is null
               || _jsonPropertyItemTypeNameHandlingAccessor is null)
            {
                // The missing members have each been logged already by the lookup helpers, except
                // a missing SerializationBinder; this warning names the serializer type as a
                // whole.
                Logger.Warn($"Failed to fully bind to type '{jsonSerializerType?.FullName ?? "<null>"}'. This may introduce false positives.");
                return false;
            }

            return true;
        }

        private static MethodInfo GetPropertyGetMethodInfo(
            Type type,
            string propertyName,
            bool requiredBind = true,
            BindingFlags bindingFlags = PublicInstance)
        {
            // The property must match bindingFlags, but its getter is fetched with nonPublic true;
            // a null type or missing property yields null through the null-conditional chain.
            MethodInfo methodInfo = type?.GetProperty(propertyName, bindingFlags)?.GetGetMethod(nonPublic: true);

            // requiredBind only decides whether a warning is logged; the returned value is the
            // same either way.
            if (methodInfo is null && requiredBind)
            {
                Logger.Warn($"Type '{type?.FullName ?? "<null>"}' has no property '{propertyName}'. This may introduce false positives.");
            }

            return methodInfo;
        }

        private static MethodInfo GetMethodMethodInfo(
            Type type,
            string methodName,
            bool requiredBind = true,
            BindingFlags bindingFlags = PublicInstance)
        {
            // A null type short-circuits to a null method, which is logged like any other miss
            // when required.
            MethodInfo methodInfo = type?.GetMethod(methodName, bindingFlags);

            if (methodInfo is null && requiredBind)
            {
                Logger.Warn($"Type '{type?.FullName ?? "<null>"}' has no method '{methodName}'. This may introduce false positives.");
            }

            return methodInfo;
        }

        private static Type GetSiblingType(Type type, string siblingTypeName)
        {
            // Assembly.GetType with a single name returns null instead of throwing when the type
            // is absent, so the name must be the full namespace-qualified one and only the warning
            // reports a miss.
            Type siblingType = type?.Assembly.GetType(siblingTypeName);

            if (siblingType is null)
            {
                Logger.Warn($"Type '{type?.FullName ?? "<null>"}' has no sibling type '{siblingTypeName}'. This may introduce false positives.");
            }

            return siblingType;
        }

        /// <summary>
        /// Lazy iterator: yields the type, then each BaseType in turn up to object, whose BaseType
        /// is null; a null start yields nothing.
        /// </summary>
        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            while (type != null)
            {
                yield return type;
                type = type.BaseType;
            }
        }
    }
}
