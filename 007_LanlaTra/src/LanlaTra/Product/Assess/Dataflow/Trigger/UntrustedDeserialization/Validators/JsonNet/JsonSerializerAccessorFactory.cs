/*
 * Builds, once per Json.NET serializer type found at run time, a set of reflection delegates that
 * read a serializer's binder, type-name handling and contract resolver, and the contracts and
 * properties that resolver produces. The constructor resolves each getter or method by name and
 * locates the other Json.NET types by full name in the assembly that declares the resolver type.
 * Each result is stored as a delegate, or as null when the member is missing. IsFullyBound then
 * records whether all needed delegates were found and logs a warning otherwise. TryBindAccessor
 * wraps a serializer instance with the serializer-level delegates, and the contract accessor
 * factory picks an accessor class for each resolved contract by walking its type's base chain.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;
using NLog;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
	public class JsonSerializerAccessorFactory
	{
		/// <summary>
		/// Default lookup flags for the helpers below: only public instance members are found, so
		/// static or non-public properties and methods with the given name are ignored.
		/// </summary>
		private const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(JsonSerializerAccessorFactory));

		/// <summary>
		/// Reads the serializer's SerializationBinder property. It is null when that property is
		/// absent, and in that case the legacy Binder accessor can still satisfy IsFullyBound.
		/// </summary>
		private readonly Func<object, object> _jsonSerializerModernBinderAccessor;
		private readonly Func<object, object> _jsonSerializerLegacyBinderAccessor;
		/// <summary>
		/// Returns the serializer's TypeNameHandling as a plain int, so this code never needs the
		/// enum type itself.
		/// </summary>
		private readonly Func<object, int> _jsonSerializerTypeNameHandlingAccessor;
		private readonly Func<object, object> _jsonSerializerContractResolverAccessor;
		/// <summary>
		/// Wraps a resolver instance together with the ResolveContract delegate and the contract
		/// accessor factory.
		/// </summary>
		private readonly Func<object, JsonContractResolverAccessor> _jsonSerializerContractResolverAccessorFactory;
		private readonly Func<object, Type, object> _jsonContractResolverResolveContractAccessor;
		private readonly Func<object, JsonContractTypeAccessor> _jsonContractAccessorFactory;
		/// <summary>
		/// Shared by every container-derived accessor (array, dictionary, container and object). A
		/// null result means the contract leaves item type-name handling unset.
		/// </summary>
		private readonly Func<object, int?> _jsonContainerContractItemTypeNameHandlingAccessor;
		private readonly Func<object, Type> _jsonArrayCollectionItemTypeAccessor;
		private readonly Func<object, Type> _jsonDictionaryKeyTypeAccessor;
		private readonly Func<object, Type> _jsonDictionaryValueTypeAccessor;
		private readonly Func<object, System.Collections.IEnumerable> _jsonObjectContractPropertiesAccessor;
		private readonly Func<object, string, object> _jsonObjectCreatorParametersGetClosestMatchPropertyAccessor;
		private readonly Func<object, JsonPropertyAccessor> _jsonPropertyAccessorFactory;
		private readonly Func<object, string> _jsonPropertyNameAccessor;
		private readonly Func<object, Type> _jsonPropertyTypeAccessor;
		private readonly Func<object, int?> _jsonPropertyTypeNameHandlingAccessor;
		private readonly Func<object, int?> _jsonPropertyItemTypeNameHandlingAccessor;


		/// <summary>
		/// Fixed at construction by IsFullyBound. False means at least one delegate handed to the
		/// accessors built from this factory is null.
		/// </summary>
		public bool CanBindAccessors { get; }

		public Type JsonSerializerType { get; }


		/// <summary>
		/// Order matters only for the plain accessor fields. The two factory lambdas read fields
		/// such as _jsonContractAccessorFactory and _jsonPropertyNameAccessor when they are
		/// invoked, not when they are created, so assigning those fields later in this constructor
		/// works as long as no lambda runs before the constructor finishes.
		/// </summary>
		public JsonSerializerAccessorFactory(Type jsonSerializerType)
		{
			JsonSerializerType = jsonSerializerType;

			_jsonSerializerModernBinderAccessor = GetSerializationBinderAccessor(jsonSerializerType);
			_jsonSerializerLegacyBinderAccessor = GetBinderAccessor(jsonSerializerType);

			_jsonSerializerTypeNameHandlingAccessor = GetTypeNameHandlingAccessor(jsonSerializerType);

			// The resolver type is the declared return type of the serializer's ContractResolver
			// getter. Every later sibling lookup uses its assembly, so if the getter is missing
			// this stays null and each of those lookups also fails and warns.
			Type contractResolverType;
			_jsonSerializerContractResolverAccessor = GetContractResolverAccessor(jsonSerializerType, out contractResolverType);
			_jsonContractResolverResolveContractAccessor = GetResolveContractAccessor(contractResolverType);
			// Captures this rather than the current field values: _jsonContractAccessorFactory is
			// still null at this point and is assigned just below.
			_jsonSerializerContractResolverAccessorFactory = instance =>
				new JsonContractResolverAccessor(instance, _jsonContractResolverResolveContractAccessor, _jsonContractAccessorFactory);

			_jsonContractAccessorFactory = CreateJsonContractTypeAccessorFactory();
			_jsonContainerContractItemTypeNameHandlingAccessor = GetJsonContainerContractItemTypeNameHandlingAccessor(contractResolverType);
			_jsonArrayCollectionItemTypeAccessor = GetJsonContainerCollectionItemTypeAccessor(contractResolverType);
			_jsonDictionaryKeyTypeAccessor = GetJsonDictionaryKeyTypeAccessor(contractResolverType);
			_jsonDictionaryValueTypeAccessor = GetJsonDictionaryValueTypeAccessor(contractResolverType);
			_jsonObjectContractPropertiesAccessor = GetJsonObjectContractProperties(contractResolverType);
			_jsonObjectCreatorParametersGetClosestMatchPropertyAccessor = GetJsonObjectCreatorParametersGetClosestMatchProperty(contractResolverType);

			// Same deferred read as above: the four JsonProperty accessors are assigned only after
			// this lambda is created.
			_jsonPropertyAccessorFactory = instance =>
				new JsonPropertyAccessor(
					instance,
					_jsonPropertyNameAccessor,
					_jsonPropertyTypeAccessor,
					_jsonPropertyTypeNameHandlingAccessor,
					_jsonPropertyItemTypeNameHandlingAccessor);
			_jsonPropertyNameAccessor = GetJsonPropertyNameAccessor(contractResolverType);
			_jsonPropertyTypeAccessor = GetJsonPropertyTypeAccessor(contractResolverType);
			_jsonPropertyTypeNameHandlingAccessor = GetJsonPropertyTypeNameHandlingAccessor(contractResolverType);
			_jsonPropertyItemTypeNameHandlingAccessor = GetJsonPropertyItemTypeNameHandlingAccessor(contractResolverType);

			// Must run last, because it checks every field set above.
			CanBindAccessors = IsFullyBound(jsonSerializerType);
		}

		/// <summary>
		/// Always builds the accessor, even when binding is incomplete. The return value only
		/// reports CanBindAccessors, so a caller that ignores it receives an accessor whose
		/// delegates may be null. The instance is not checked against JsonSerializerType here.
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

		private Func<object, object> GetSerializationBinderAccessor(Type jsonSerializerType)
		{
			// Not required: a missing SerializationBinder logs nothing, because the Binder lookup
			// below serves as the alternative.
			MethodInfo serializerBinderMethodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "SerializationBinder", requiredBind: false);
			if (serializerBinderMethodInfo != null)
			{
				// Each call passes an empty argument array because the getter takes no parameters.
				return serializerBinder => serializerBinderMethodInfo.Invoke(serializerBinder, new object[0]);
			}

			return null;
		}

		private Func<object, object> GetBinderAccessor(Type jsonSerializerType)
		{
			MethodInfo serializerBinderMethodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "Binder", requiredBind: true);
			if (serializerBinderMethodInfo != null)
			{
				return serializerBinder => serializerBinderMethodInfo.Invoke(serializerBinder, new object[0]);
			}

			return null;
		}

		private Func<object, int> GetTypeNameHandlingAccessor(Type jsonSerializerType)
		{
			MethodInfo serializerTypeNameHandlingMethodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "TypeNameHandling", requiredBind: true);
			if (serializerTypeNameHandlingMethodInfo != null)
			{
				// The boxed enum value is unboxed directly to int, giving callers the numeric
				// setting.
				return serializerTypeNameHandling => (int)serializerTypeNameHandlingMethodInfo.Invoke(serializerTypeNameHandling, new object[0]);
			}

			return null;
		}

		private Func<object, object> GetContractResolverAccessor(Type jsonSerializerType, out Type contractResolverType)
		{
			MethodInfo getMethodInfo = GetPropertyGetMethodInfo(jsonSerializerType, "ContractResolver", requiredBind: true);
			if (getMethodInfo != null)
			{
				// ReturnType is the property's declared type, not the runtime type of any
				// particular resolver. ResolveContract and the sibling lookups are therefore bound
				// against that declared type and its assembly.
				contractResolverType = getMethodInfo.ReturnType;
				return instance => getMethodInfo.Invoke(instance, new object[0]);
			}
			else
			{
				contractResolverType = default;
				return null;
			}
		}

		private Func<object, Type, object> GetResolveContractAccessor(Type contractResolverType)
		{
			MethodInfo resolveContractMethodInfo = GetMethodMethodInfo(contractResolverType, "ResolveContract");
			if (resolveContractMethodInfo != null)
			{
				// The Type argument is passed as the single parameter of ResolveContract, and
				// whatever contract object it returns is handed back untyped.
				return (instance, type) => resolveContractMethodInfo.Invoke(instance, new object[] { type });
			}

			return null;
		}

		private Func<object, JsonContractTypeAccessor> CreateJsonContractTypeAccessorFactory()
		{
			// Null input maps to null rather than to an unknown-contract accessor.
			return contractOrType =>
			{
				if (contractOrType == null)
				{
					return null;
				}

				// Walks from the most derived type upward, so the first match is the nearest
				// listed ancestor. Example: for a JsonArrayContract instance the chain is
				// JsonArrayContract, JsonContainerContract, JsonContract, object, and the first
				// iteration already returns the array accessor. A subclass of
				// JsonContainerContract not listed here stops at the container case on its second
				// step.
				var types = GetInheritanceHierarchy(contractOrType.GetType());
				foreach (Type type in types)
				{
					// Types are matched by full name string because the Json.NET types are only
					// known through reflection. The order of the cases has no effect, since the
					// hierarchy order decides which case is reached first.
					switch (type.FullName)
					{
						case "Newtonsoft.Json.Serialization.JsonArrayContract":
							return new JsonArrayContractAccessor(
									contractOrType,
									_jsonContainerContractItemTypeNameHandlingAccessor,
									_jsonArrayCollectionItemTypeAccessor);

						case "Newtonsoft.Json.Serialization.JsonDictionaryContract":
							return new JsonDictionaryContractAccessor(
									contractOrType,
									_jsonContainerContractItemTypeNameHandlingAccessor,
									_jsonDictionaryKeyTypeAccessor,
									_jsonDictionaryValueTypeAccessor);

						case "Newtonsoft.Json.Serialization.JsonContainerContract":
							return new JsonContainerContractAccessor(
									contractOrType,
									_jsonContainerContractItemTypeNameHandlingAccessor);

						case "Newtonsoft.Json.Serialization.JsonObjectContract":
							return new JsonObjectContractAccessor(
									contractOrType,
									_jsonContainerContractItemTypeNameHandlingAccessor,
									_jsonPropertyAccessorFactory,
									_jsonObjectContractPropertiesAccessor,
									_jsonObjectCreatorParametersGetClosestMatchPropertyAccessor);
					}
				}

				// Reached when no type in the chain, including object, has one of the four listed
				// names, for example a primitive contract.
				return new JsonUnknownContractAccessor(contractOrType);
			};
		}

		private Func<object, int?> GetJsonContainerContractItemTypeNameHandlingAccessor(Type contractResolverType)
		{
			// The container contract type is found in the same assembly as the resolver type. A
			// null here makes the getter lookup return null too, and this accessor stays null.
			Type type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonContainerContract");
			MethodInfo itemTypeMethodInfo = GetPropertyGetMethodInfo(type, "ItemTypeNameHandling");
			if (itemTypeMethodInfo != null)
			{
				return instance =>
				{
					object typeValue = itemTypeMethodInfo.Invoke(instance, new object[0]);
					// A nullable enum that has no value boxes to null, so an unset setting comes
					// back as null instead of failing the cast.
					if (typeValue == null)
					{
						return null;
					}

					return (int)typeValue;
				};
			}

			return null;
		}

		private Func<object, Type> GetJsonContainerCollectionItemTypeAccessor(Type contractResolverType)
		{
			Type type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonArrayContract");
			MethodInfo itemTypeMethodInfo = GetPropertyGetMethodInfo(type, "CollectionItemType");
			if (itemTypeMethodInfo != null)
			{
				return instance =>
				{
					object typeValue = itemTypeMethodInfo.Invoke(instance, new object[0]);
					// The pattern match turns a null or non-Type result into null instead of
					// throwing a cast exception.
					if (!(typeValue is Type typeValueType))
					{
						return null;
					}

					return typeValueType;
				};
			}

			return null;
		}

		private Func<object, Type> GetJsonDictionaryKeyTypeAccessor(Type contractResolverType)
		{
			Type type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonDictionaryContract");
			// The key and value accessors resolve the same sibling type separately, so a missing
			// JsonDictionaryContract logs its warning once per lookup.
			MethodInfo itemTypeMethodInfo = GetPropertyGetMethodInfo(type, "DictionaryKeyType");
			if (itemTypeMethodInfo != null)
			{
				return instance =>
				{
					object typeValue = itemTypeMethodInfo.Invoke(instance, new object[0]);
					if (!(typeValue is Type typeValueType))
					{
						return null;
					}

					return typeValueType;
				};
			}

			return null;
		}

		private Func<object, Type> GetJsonDictionaryValueTypeAccessor(Type contractResolverType)
		{
			Type type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonDictionaryContract");
			MethodInfo itemTypeMethodInfo = GetPropertyGetMethodInfo(type, "DictionaryValueType");
			if (itemTypeMethodInfo != null)
			{
				return instance =>
				{
					object typeValue = itemTypeMethodInfo.Invoke(instance, new object[0]);
					if (!(typeValue is Type typeValueType))
					{
						return null;
					}

					return typeValueType;
				};
			}

			return null;
		}

		private Func<object, System.Collections.IEnumerable> GetJsonObjectContractProperties(Type contractResolverType)
		{
			Type type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
			MethodInfo propertiesMethodInfo = GetPropertyGetMethodInfo(type, "Properties");
			if (propertiesMethodInfo != null)
			{
				// Returned as the non-generic IEnumerable, so callers can iterate the properties
				// without knowing the collection's concrete type.
				return instance => (System.Collections.IEnumerable)propertiesMethodInfo.Invoke(instance, new object[0]);
			}

			return null;
		}

		private Func<object, string, object> GetJsonObjectCreatorParametersGetClosestMatchProperty(Type contractResolverType)
		{
			Type type = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonObjectContract");
			// The collection type is taken from this getter's return type. When the getter is
			// missing, the conditional access yields null and GetMethodMethodInfo below warns
			// about a null type instead of throwing.
			MethodInfo creatorParametersMethodInfo = GetPropertyGetMethodInfo(type, "CreatorParameters");

			Type jsonPropertyCollectionType = creatorParametersMethodInfo?.ReturnType;
			MethodInfo getClosestMatchPropertyMethodInfo = GetMethodMethodInfo(jsonPropertyCollectionType, "GetClosestMatchProperty");

			if (getClosestMatchPropertyMethodInfo != null && creatorParametersMethodInfo != null)
			{
				return (instance, parameterName) =>
				{
					// CreatorParameters is read again on every call, and then
					// GetClosestMatchProperty is invoked on that collection with the parameter
					// name as its only argument.
					object creatorParameters = creatorParametersMethodInfo.Invoke(instance, new object[0]);
					object value = getClosestMatchPropertyMethodInfo.Invoke(creatorParameters, new object[] { parameterName });
					return value;
				};
			}

			return null;
		}

		private Func<object, string> GetJsonPropertyNameAccessor(Type contractResolverType)
		{
			Type jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
			MethodInfo propertyNameMethodInfo = GetPropertyGetMethodInfo(jsonPropertyType, "PropertyName");
			if (propertyNameMethodInfo != null)
			{
				// This is a direct reference cast, so a result that is not a string would throw
				// InvalidCastException.
				return instance => (string)propertyNameMethodInfo.Invoke(instance, new object[0]);
			}

			return null;
		}

		private Func<object, Type> GetJsonPropertyTypeAccessor(Type contractResolverType)
		{
			Type jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
			MethodInfo propertyTypeMethodInfo = GetPropertyGetMethodInfo(jsonPropertyType, "PropertyType");
			if (propertyTypeMethodInfo != null)
			{
				return instance => (Type)propertyTypeMethodInfo.Invoke(instance, new object[0]);
			}

			return null;
		}

		private Func<object, int?> GetJsonPropertyTypeNameHandlingAccessor(Type contractResolverType)
		{
			Type jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
			MethodInfo typeMethodInfo = GetPropertyGetMethodInfo(jsonPropertyType, "TypeNameHandling");
			if (typeMethodInfo != null)
			{
				return instance =>
				{
					object typeValue = typeMethodInfo.Invoke(instance, new object[0]);
					// Same null handling as the container accessor: an unset nullable setting
					// returns null, otherwise the enum's numeric value.
					return typeValue != null ? (int)typeValue : (int?)null;
				};
			}

			return null;
		}

		private Func<object, int?> GetJsonPropertyItemTypeNameHandlingAccessor(Type contractResolverType)
		{
			Type jsonPropertyType = GetSiblingType(contractResolverType, "Newtonsoft.Json.Serialization.JsonProperty");
			MethodInfo itemMethodInfo = GetPropertyGetMethodInfo(jsonPropertyType, "ItemTypeNameHandling");
			if (itemMethodInfo != null)
			{
				return instance =>
				{
					object itemValue = itemMethodInfo.Invoke(instance, new object[0]);
					return itemValue != null ? (int)itemValue : (int?)null;
				};
			}

			return null;
		}

		/// <summary>
		/// The binder check is an OR, so either SerializationBinder or Binder suffices. The three
		/// factory fields are lambdas assigned in the constructor and are never null, so the result
		/// depends on the reflection-derived delegates.
		/// </summary>
		private bool IsFullyBound(Type jsonSerializerType)
		{
			bool canBind =
				(_jsonSerializerModernBinderAccessor != null || _jsonSerializerLegacyBinderAccessor != null) &&
				_jsonSerializerTypeNameHandlingAccessor != null &&
				_jsonSerializerContractResolverAccessor != null &&
				_jsonSerializerContractResolverAccessorFactory != null &&
				_jsonContractResolverResolveContractAccessor != null &&
				_jsonContractAccessorFactory != null &&
				_jsonContainerContractItemTypeNameHandlingAccessor != null &&
				_jsonArrayCollectionItemTypeAccessor != null &&
				_jsonDictionaryKeyTypeAccessor != null &&
				_jsonDictionaryValueTypeAccessor != null &&
				_jsonObjectContractPropertiesAccessor != null &&
				_jsonObjectCreatorParametersGetClosestMatchPropertyAccessor != null &&
				_jsonPropertyAccessorFactory != null &&
				_jsonPropertyNameAccessor != null &&
				_jsonPropertyTypeAccessor != null &&
				_jsonPropertyTypeNameHandlingAccessor != null &&
				_jsonPropertyItemTypeNameHandlingAccessor != null;

			if (!canBind)
			{
				// One summary warning per factory, in addition to the per-member warnings the
				// lookup helpers may already have logged.
				Logger.Warn($"Failed to fully bind to type '{jsonSerializerType?.FullName ?? "<null>"}'. This may introduce false positives.");
			}

			return canBind;
		}

		/// <summary>
		/// Returns the getter of a named property, or null when the type is null or the property is
		/// absent. With requiredBind set, each miss logs a warning.
		/// </summary>
		private static MethodInfo GetPropertyGetMethodInfo(Type type, string propertyName, bool requiredBind = true, BindingFlags bindingFlags = PublicInstance)
		{
			MethodInfo getMethodInfo = null;
			if (type != null)
			{
				PropertyInfo property = type.GetProperty(propertyName, bindingFlags);
				if (property != null)
				{
					// Passing true also returns a non-public getter, so a public property with a
					// non-public get accessor still binds.
					getMethodInfo = property.GetGetMethod(true);
				}
			}

			if (getMethodInfo == null && requiredBind)
			{
				Logger.Warn($"Type '{type?.FullName ?? "<null>"}' has no property '{propertyName}'. This may introduce false positives.");
			}

			return getMethodInfo;
		}

		private static MethodInfo GetMethodMethodInfo(Type type, string methodName, bool requiredBind = true, BindingFlags bindingFlags = PublicInstance)
		{
			// The null-conditional lets a null type flow through to a null result and a warning,
			// rather than an exception.
			MethodInfo methodInfo = type?.GetMethod(methodName, bindingFlags);

			if (methodInfo == null && requiredBind)
			{
				Logger.Warn($"Type '{type?.FullName ?? "<null>"}' has no method '{methodName}'. This may introduce false positives.");
			}

			return methodInfo;
		}

		private static Type GetSiblingType(Type type, string siblingTypeName)
		{
			// Looks the sibling up by full name only in the assembly that declares the given type,
			// so the result always comes from that same assembly.
			Type siblingType = type?.Assembly.GetType(siblingTypeName);

			if (siblingType == null)
			{
				Logger.Warn($"Type '{type?.FullName ?? "<null>"}' has no sibling type '{siblingTypeName}'. This may introduce false positives.");
			}

			return siblingType;
		}

		/// <summary>
		/// Lazily yields the type itself, then each base type in turn, ending with object. An
		/// interface yields only itself, since its BaseType is null.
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
