/*
 * Wraps an untyped contract-resolver object and looks up a contract for a type through an injected
 * delegate, then wraps any result with an injected factory. A missing delegate or a null lookup
 * yields null instead of throwing.
 */
using System;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
	/// <summary>
	/// This is a wrapper to ensure that we properly ignore cases when we can't read through the DefaultContractResolver.
	/// </summary>
	public class JsonContractResolverAccessor
	{
		private readonly object _instance;
		private readonly Func<object, JsonContractTypeAccessor> _jsonContractAccessorFactory;
		/// <summary>
		/// Takes the resolver instance and the type to resolve, and returns the raw contract object
		/// or null.
		/// </summary>
		private readonly Func<object, Type, object> _resolveContractAccessor;

		public JsonContractResolverAccessor(object instance, Func<object, Type, object> resolveContractAccessor, Func<object, JsonContractTypeAccessor> jsonContractAccessorFactory)
		{
			_instance = instance;
			_resolveContractAccessor = resolveContractAccessor;
			_jsonContractAccessorFactory = jsonContractAccessorFactory;
		}

		public JsonContractTypeAccessor ResolveContract(Type type)
		{
			object result = _resolveContractAccessor?.Invoke(_instance, type);
			// The factory is called only on a non-null result, so it never receives null.
			return result != null ? _jsonContractAccessorFactory(result) : null;
		}
	}
}
