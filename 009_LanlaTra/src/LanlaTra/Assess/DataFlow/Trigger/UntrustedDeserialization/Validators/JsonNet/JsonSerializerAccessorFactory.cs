/*
 * Builds reflection delegates that read TypeNameHandling, binders, contract resolvers, contracts
 * and JSON properties from a Newtonsoft.Json serializer type, so the serializer can be inspected
 * without a compile-time reference to that library. The constructor looks up each getter or method
 * once and caches it as a readonly delegate; the contract, property and parameter types are found
 * by full name in the assembly that declares the resolver type. Every accessor built later
 * receives these same delegates: the serializer accessor gets the resolver delegate, whose
 * accessor in turn builds contract accessors, which reach the property accessors. A member that
 * cannot be found is logged as a warning and leaves its delegate null, and the final check turns
 * any null into a false CanBindAccessors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
	/// <summary>
	/// Provides the means to instantiate an accessor over an instance of the
	/// <c>Newtonsoft.Json.JsonSerializer</c> class.
	/// </summary>
	public class JsonSerializerAccessorFactory
	{
		/// <summary>
		/// Indicates whether accessors can be bound against an instance of a <c>JsonSerializer</c>
		/// assumed to being of the corresponding type.
		/// </summary>
		/// <value>
		/// <c>true</c>, if the <c>JsonSerializer</c> assumed to of the corresponding type can be
		/// accessed over; otherwise, <c>false</c>.
		/// </value>
		public bool CanBindAccessors => _canBindAccessors;

		/// <summary>
		/// Gets the type of the <c>JsonSerializer</c>.
		/// </summary>
		/// <value>The type of the <c>JsonSerializer</c> for which accessors can be bound.</value>
		public Type JsonSerializerType => _jsonSerializerType;

		/// <summary>
		/// Initializes a new accessor factory over an instance of the <c>Newtonsoft.Json.JsonSerializer</c>
		/// class.
		/// </summary>
		/// <param name="jsonSerializerType">Type of the <c>JsonSerializer</c>.</param>
		public JsonSerializerAccessorFactory(Type jsonSerializerType)
		{
			// Kept only so JsonSerializerType can report which type the delegates were built
			// against.
			_jsonSerializerType = jsonSerializerType;

			// The SerializationBinder lookup passes warn as false, so its absence is not logged
			// here; a missing getter still leaves this delegate null and fails CheckAllFunctions.
			_getSerializationBinderFunc = GetSerializationBindingFunc(jsonSerializerType);
			_getBinderFunc = GetBinderFunc(jsonSerializerType);

			_getTypeNameHandlingFunc = GetTypeNameHandlingFunc(jsonSerializerType);

			// Filled from the declared return type of the ContractResolver getter, not the runtime
			// type of any resolver; if that getter is missing it is null, and every lookup below
			// that depends on it then yields null after logging.
			Type contractResolverType;
			_getContractResolverFunc = GetContractResolverFunc(jsonSerializerType, out contractResolverType);
			// A method group bound to this instance, so resolver accessors created later can still
			// reach the contract delegates stored in this object's fields.
			_resolveContractAccessorFunc = AccessContractResolver;
			_resolveContractToContractTypeFunc = GetResolveContractToContractTypeFunc(contractResolverType);

			_contractTypeResolverFunc = GetContractTypeResolverFunc();
			_getItemTypeNameHandlingFunc = GetItemTypeNameHandlingFunc(contractResolverType);
			_getPropertiesCollectionFunc = GetPropertiesCollectionFunc(contractResolverType);
			_getConstructorParameterCollectionFunc = GetConstructorParameterCollectionFunc(
				contractResolverType
			);
			// Like the two other method-group delegates here, this one is never null, so it cannot
			// cause CheckAllFunctions to fail.
			_getContractPropertyFunc = AccessContractProperty;

			_getPropertyNameFunc = GetPropertyNameFunc(contractResolverType);
			_getPropertyTypeFunc = GetPropertyTypeFunc(contractResolverType);
			_getPropertyTypeNameHandlingFunc = GetPropertyTypeNameHandlingFunc(contractResolverType);
			_getPropertyItemTypeNameHandlingFunc = GetPropertyItemTypeNameHandlingFunc(
				contractResolverType
			);

			// Must run after every field above is assigned, because it reads all of them; moved
			// earlier, it would see nulls and always return false.
			_canBindAccessors = CheckAllFunctions(jsonSerializerType);
		}

		/// <summary>
		/// Attempts to wrap an existing instance of a <c>JsonSerializer</c> as a
		/// <c>LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.JsonSerializerAccessor</c>.
		/// </summary>
		/// <param name="instance">The instance to which the accessor will be bound.</param>
		/// <param name="jsonSerializerAccessor">
		/// When this method returns, contains the accessor over the specified instance, if the
		/// wrapping succeeded; otherwise <c>null</c>.
		/// </param>
		/// <returns>
		/// <c>true</c> if the accessor could be instantiated; otherwise, <c>false</c>.
		/// </returns>
		public bool TryBindAccessor(object instance, out JsonSerializerAccessor jsonSerializerAccessor)
		{
			// The accessor is built whether or not the check passed, so it may hold null
			// delegates; the return value only repeats CanBindAccessors.
			jsonSerializerAccessor = new JsonSerializerAccessor(
				instance,
				_getSerializationBinderFunc,
				_getBinderFunc,
				_getTypeNameHandlingFunc,
				_getContractResolverFunc,
				_resolveContractAccessorFunc
			);

			return CanBindAccessors;
		}

		Func<object, object> GetSerializationBindingFunc(Type jsonSerializerType)
		{
			MethodInfo getSerializationBinderMethod = GetProperty(
				jsonSerializerType,
				"SerializationBinder",
				false
			);
			// GetGetMethod(true) in GetProperty also accepts a non-public getter, as long as the
			// property itself is public.
			if (getSerializationBinderMethod != null) {
				return iJsonSerializerInstance =>
					getSerializationBinderMethod.Invoke(iJsonSerializerInstance, new object[0]);
			}

			return null;
		}

		Func<object, object> GetBinderFunc(Type jsonSerializerType)
		{
			MethodInfo getBinderMethod = GetProperty(
				jsonSerializerType,
				"Binder"
			);
			if (getBinderMethod != null) {
				return iJsonSerializerInstance =>
					getBinderMethod.Invoke(iJsonSerializerInstance, new object[0]);
			}

			return null;
		}

		Func<object, int> GetTypeNameHandlingFunc(Type jsonSerializerType)
		{
			MethodInfo getTypeNameHandlingMethod = GetProperty(
				jsonSerializerType,
				"TypeNameHandling"
			);
			if (getTypeNameHandlingMethod != null) {
				// The boxed enum is unboxed straight to int, its underlying type, so callers
				// compare numeric TypeNameHandling values.
				return iJsonSerializerInstance =>
					(int)getTypeNameHandlingMethod.Invoke(iJsonSerializerInstance, new object[0]);
			}

			return null;
		}

		Func<object, object> GetContractResolverFunc(Type jsonSerializerType, out Type contractResolverType)
		{
			MethodInfo getContractResolverMethod = GetProperty(
				jsonSerializerType,
				"ContractResolver"
			);
			if (getContractResolverMethod != null) {
				// Sibling types such as JsonObjectContract are later searched for in this declared
				// type's assembly.
				contractResolverType = getContractResolverMethod.ReturnType;
				return iJsonSerializerInstance =>
					getContractResolverMethod.Invoke(iJsonSerializerInstance, new object[0]);
			}

			contractResolverType = null;
			return null;
		}

		Func<object, Type, object> GetResolveContractToContractTypeFunc(Type contractResolverType)
		{
			MethodInfo resolveContractMethod = GetMethod(
				contractResolverType,
				"ResolveContract"
			);
			if (resolveContractMethod != null) {
				// Invoked with the resolver instance and a single Type argument; the contract
				// object is returned untyped for AccessContractType to classify.
				return (iContractResolverInstance, type) =>
					resolveContractMethod.Invoke(iContractResolverInstance, new object[] { type });
			}

			return null;
		}

		Func<object, JsonContractTypeAccessor> GetContractTypeResolverFunc()
		{
			return AccessContractType;
		}

		Func<object, int?> GetItemTypeNameHandlingFunc(Type contractResolverType)
		{
			// Resolved by full name in the resolver type's assembly; a null result makes
			// GetProperty return null and log a "<null>" type.
			Type jsonContainerContractType = GetSiblingType(
				contractResolverType,
				"Newtonsoft.Json.Serialization.JsonContainerContract"
			);

			MethodInfo getItemTypeNameHandlingMethod = GetProperty(
				jsonContainerContractType,
				"ItemTypeNameHandling"
			);
			if (getItemTypeNameHandlingMethod != null) {
				return iJsonContainerContract => {
					object itemTypeNameHandling = getItemTypeNameHandlingMethod.Invoke(
						iJsonContainerContract,
						new object[0]
					);

					// A nullable enum that has a value boxes as the plain enum, so the int cast
					// works; an empty one boxes to null and maps to null.
					return itemTypeNameHandling != null ? (int)itemTypeNameHandling : (int?)null;
				};
			}

			return null;
		}

		Func<object, IEnumerable> GetPropertiesCollectionFunc(Type contractResolverType)
		{
			Type jsonObjectContractType = GetSiblingType(
				contractResolverType,
				"Newtonsoft.Json.Serialization.JsonObjectContract"
			);

			MethodInfo getPropertiesCollectionMethod = GetProperty(
				jsonObjectContractType,
				"Properties"
			);
			if (getPropertiesCollectionMethod != null) {
				// The Properties collection is returned as a plain IEnumerable; its items are
				// presumably wrapped through the property accessor delegate.
				return iJsonObjectContractInstance =>
					(IEnumerable)getPropertiesCollectionMethod.Invoke(
							iJsonObjectContractInstance,
							new object[0]
						);
			}

			return null;
		}

		Func<object, string, object> GetConstructorParameterCollectionFunc(Type contractResolverType)
		{
			Type jsonObjectContractType = GetSiblingType(
				contractResolverType,
				"Newtonsoft.Json.Serialization.JsonObjectContract"
			);

			MethodInfo getConstructorParameterMethod = GetProperty(
				jsonObjectContractType,
				"CreatorParameters"
			);
			// When CreatorParameters is missing, its ReturnType is null, so this lookup also fails
			// and logs a warning for a "<null>" type.
			MethodInfo getClosestMatchMethod = GetMethod(
				getConstructorParameterMethod?.ReturnType,
				"GetClosestMatchProperty"
			);
			if (
				getClosestMatchMethod != null &&
				getConstructorParameterMethod != null
			) {
				// The CreatorParameters collection is read again on every call and then searched
				// with GetClosestMatchProperty for the given name, so no stale collection is kept.
				return (iJsonObjectContractInstance, name) => {
					var constructorParameterCollection = getConstructorParameterMethod.Invoke(
						iJsonObjectContractInstance,
						new object[0]
					);
					return getClosestMatchMethod.Invoke(
						constructorParameterCollection,
						new object[] { name }
					);
				};
			}

			return null;
		}

		Func<object, string> GetPropertyNameFunc(Type contractResolverType)
		{
			Type jsonPropertyContractType = GetSiblingType(
				contractResolverType,
				"Newtonsoft.Json.Serialization.JsonProperty"
			);

			MethodInfo getPropertyNameMethod = GetProperty(
				jsonPropertyContractType,
				"PropertyName"
			);
			if (getPropertyNameMethod != null) {
				// Returns the JSON name stored on the property, which can differ from the CLR
				// member name.
				return iJsonProperty => (string)getPropertyNameMethod.Invoke(
						iJsonProperty,
						new object[0]
					);
			}

			return null;
		}

		Func<object, Type> GetPropertyTypeFunc(Type contractResolverType)
		{
			Type jsonPropertyContractType = GetSiblingType(
				contractResolverType,
				"Newtonsoft.Json.Serialization.JsonProperty"
			);

			MethodInfo getPropertyTypeMethod = GetProperty(
				jsonPropertyContractType,
				"PropertyType"
			);
			if (getPropertyTypeMethod != null) {
				return iJsonProperty => (Type)getPropertyTypeMethod.Invoke(
						iJsonProperty,
						new object[0]
					);
			}

			return null;
		}

		Func<object, int?> GetPropertyTypeNameHandlingFunc(Type contractResolverType)
		{
			Type jsonPropertyContractType = GetSiblingType(
				contractResolverType,
				"Newtonsoft.Json.Serialization.JsonProperty"
			);

			MethodInfo getPropertyTypeNameHandlingMethod = GetProperty(
				jsonPropertyContractType,
				"TypeNameHandling"
			);
			if (getPropertyTypeNameHandlingMethod != null) {
				return iJsonPropertyContract => {
					// Same null-to-null mapping as the item handling delegate: an unset
					// property-level TypeNameHandling returns null rather than a number.
					object typeNameHandling = getPropertyTypeNameHandlingMethod.Invoke(
						iJsonPropertyContract,
						new object[0]
					);

					return typeNameHandling != null ? (int)typeNameHandling : (int?)null;
				};
			}

			return null;
		}

		Func<object, int?> GetPropertyItemTypeNameHandlingFunc(Type contractResolverType)
		{
			Type jsonPropertyContractType = GetSiblingType(
				contractResolverType,
				"Newtonsoft.Json.Serialization.JsonProperty"
			);

			MethodInfo getPropertyItemTypeNameHandlingMethod = GetProperty(
				jsonPropertyContractType,
				"ItemTypeNameHandling"
			);
			if (getPropertyItemTypeNameHandlingMethod != null) {
				return iJsonPropertyContract => {
					object itemTypeNameHandling = getPropertyItemTypeNameHandlingMethod.Invoke(
						iJsonPropertyContract,
						new object[0]
					);
					return itemTypeNameHandling != null ? (int)itemTypeNameHandling : (int?)null;
				};
			}

			return null;
		}

		bool CheckAllFunctions(Type jsonSerializerType)
		{
			// All fifteen delegates must be present; a single missing one disables binding for the
			// whole type.
			if (
				_getSerializationBinderFunc != null &&
				_getBinderFunc != null &&
				_getTypeNameHandlingFunc != null &&
				_getContractResolverFunc != null &&
				_resolveContractAccessorFunc != null &&
				_resolveContractToContractTypeFunc != null &&
				_contractTypeResolverFunc != null &&
				_getItemTypeNameHandlingFunc != null &&
				_getPropertiesCollectionFunc != null &&
				_getConstructorParameterCollectionFunc != null &&
				_getContractPropertyFunc != null &&
				_getPropertyNameFunc != null &&
				_getPropertyTypeFunc != null &&
				_getPropertyTypeNameHandlingFunc != null &&
				_getPropertyItemTypeNameHandlingFunc != null
			) {
				return true;
			}

			// A single summary warning per type, logged in addition to the per-member warnings
			// already written during lookup.
			Logging.LogWarning(
				$"Failed to fully bind to type " +
				$"'{jsonSerializerType?.FullName ?? "<null>"}'. This may introduce false positives."
			);

			return false;
		}

		static MethodInfo GetProperty(
			Type jsonSerializerType,
			string name,
			bool warn = true,
			BindingFlags flags = BindingFlags.Public | BindingFlags.Instance
		) {
			// Defaults to public instance properties; a null type short-circuits to null through
			// the conditional operators.
			var getSerializationBinderMethod = jsonSerializerType?.GetProperty(name, flags)?.GetGetMethod(true);
			if (getSerializationBinderMethod == null && warn) {
				Logging.LogWarning(
					$"Type " +
					$"'{jsonSerializerType?.FullName ?? "<null>"}' " +
					$"has no property " +
					$"'{name}'. " +
					$"This may introduce false positives."
				);
			}
			return getSerializationBinderMethod;
		}

		static MethodInfo GetMethod(
			Type jsonSerializerType,
			string name,
			bool warn = true,
			BindingFlags flags = BindingFlags.Public | BindingFlags.Instance
		) {
			// Looks up by name and flags only, without a parameter list.
			var getSerializationBinderMethod = jsonSerializerType?.GetMethod(name, flags);
			if (getSerializationBinderMethod == null && warn) {
				Logging.LogWarning(
					$"Type " +
					$"'{jsonSerializerType?.FullName ?? "<null>"}' " +
					$"has no method " +
					$"'{name}'. " +
					$"This may introduce false positives."
				);
			}
			return getSerializationBinderMethod;
		}

		static Type GetSiblingType(Type type, string name)
		{
			// Assembly.GetType returns null rather than throwing when the name is not found.
			var t = type?.Assembly.GetType(name);
			if (t == null) {
				Logging.LogWarning(
					$"Type " +
					$"'{type?.FullName ?? "<null>"}'" +
					$" has no sibling type " +
					$"'{name}'. " +
					$"This may introduce false positives."
				);
			}

			return t;
		}

		static IEnumerable<Type> EnumerateSelfAndBaseTypes(Type type)
		{
			// Yields the type itself first and then each base type up to object, whose BaseType is
			// null.
			while (type != null) {
				yield return type;
				type = type.BaseType;
			}
		}

		JsonContractResolverAccessor AccessContractResolver(object instance)
		{
			// Each call wraps the given resolver instance with the same two shared delegates, so
			// creating a resolver accessor does no further reflection.
			return new JsonContractResolverAccessor(
				instance,
				_resolveContractToContractTypeFunc,
				_contractTypeResolverFunc
			);
		}

		JsonPropertyAccessor AccessContractProperty(object instance)
		{
			// Bundles the four JsonProperty getters for one property instance.
			return new JsonPropertyAccessor(
				instance,
				_getPropertyNameFunc,
				_getPropertyTypeFunc,
				_getPropertyTypeNameHandlingFunc,
				_getPropertyItemTypeNameHandlingFunc
			);
		}

		JsonContractTypeAccessor AccessContractType(object instance)
		{
			// A null contract yields null rather than an unknown-contract accessor.
			if (instance == null) {
				return null;
			}

			// The most derived type is checked first, and the first match wins. For example, a
			// JsonObjectContract matches its own case before its base JsonContainerContract is
			// reached, while a JsonArrayContract falls through to the container case.
			foreach (Type t in EnumerateSelfAndBaseTypes(instance.GetType())) {
				switch (t.FullName) {
					case "Newtonsoft.Json.Serialization.JsonContainerContract":
					{
						return new JsonContainerContractAccessor(
							instance,
							_getItemTypeNameHandlingFunc
						);
					}
					case "Newtonsoft.Json.Serialization.JsonObjectContract":
					{
						return new JsonObjectContractAccessor(
							instance,
							_getItemTypeNameHandlingFunc,
							_getContractPropertyFunc,
							_getPropertiesCollectionFunc,
							_getConstructorParameterCollectionFunc
						);
					}
				}
			}

			// Reached for contracts outside both hierarchies, such as primitive or string
			// contracts, and for types loaded under other names.
			return new JsonUnknownContractAccessor(instance);
		}

		/// <summary>
		/// All of these are assigned once in the constructor and shared by every accessor this
		/// factory creates.
		/// </summary>
		readonly Type _jsonSerializerType;
		readonly Func<object, object> _getBinderFunc;
		readonly Func<object, object> _getSerializationBinderFunc;
		readonly Func<object, int> _getTypeNameHandlingFunc;
		readonly Func<object, object> _getContractResolverFunc;
		readonly Func<object, JsonContractResolverAccessor> _resolveContractAccessorFunc;
		readonly Func<object, Type, object> _resolveContractToContractTypeFunc;
		readonly Func<object, JsonContractTypeAccessor> _contractTypeResolverFunc;
		readonly Func<object, int?> _getItemTypeNameHandlingFunc;
		readonly Func<object, IEnumerable> _getPropertiesCollectionFunc;
		readonly Func<object, string, object> _getConstructorParameterCollectionFunc;
		readonly Func<object, JsonPropertyAccessor> _getContractPropertyFunc;
		readonly Func<object, string> _getPropertyNameFunc;
		readonly Func<object, Type> _getPropertyTypeFunc;
		readonly Func<object, int?> _getPropertyTypeNameHandlingFunc;
		readonly Func<object, int?> _getPropertyItemTypeNameHandlingFunc;
		readonly bool _canBindAccessors;
		const BindingFlags ProperyBindingFlags = (
			BindingFlags.Public |
			BindingFlags.Instance
		);
	}
}
