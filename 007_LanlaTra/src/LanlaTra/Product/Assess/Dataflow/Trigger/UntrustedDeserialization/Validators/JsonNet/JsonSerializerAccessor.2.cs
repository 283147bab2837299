using System;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
	/// <summary>
	/// This is a wrapper to ensure that we properly ignore JSON serializers that don't have the properties we expect (incorrectly-sourced serializers, changes in the API, or future security mitigations)
	/// </summary>
	public class JsonSerializerAccessor
	{
		private readonly object _instance;
		private readonly Func<object, object> _modernBinderAccessor;
		private readonly Func<object, object> _legacyBinderAccessor;
		private readonly Func<object, int> _typeNameHandlingAccessor;
		private readonly Func<object, object> _contractResolverAccessor;
		private readonly Func<object, JsonContractResolverAccessor> _contractResolverAccessorFactory;

		public JsonSerializerAccessor(object instance, Func<object, object> modernBinderAccessor, Func<object, object> legacyBinderAccessor, Func<object, int> typeNameHandlingAccessor, Func<object, object> contractResolverAccessor, Func<object, JsonContractResolverAccessor> contractResolverAccessorFactory)
		{
			_instance = instance;
			_modernBinderAccessor = modernBinderAccessor;
			_legacyBinderAccessor = legacyBinderAccessor;
			_typeNameHandlingAccessor = typeNameHandlingAccessor;
			_contractResolverAccessor = contractResolverAccessor;
			_contractResolverAccessorFactory = contractResolverAccessorFactory;
		}

		/// <summary>
		/// Returns null when the delegate is missing or the serializer has no binder. Callers
		/// should also try GetBinder, since either accessor may be the only one available.
		/// </summary>
		public object GetSerializationBinder()
		{
			return _modernBinderAccessor?.Invoke(_instance) ?? null;
		}

		//Earlier versions of JSON.NET had a DefaultBinder, not a SerializationBinder. It's the same idea.
		public object GetBinder()
		{
			return _legacyBinderAccessor?.Invoke(_instance) ?? null;
		}

		public int? GetTypeNameHandling()
		{
			// Null here means the delegate is missing. Zero is a value that was actually read, so
			// callers can tell a missing setting from a zero one.
			return _typeNameHandlingAccessor?.Invoke(_instance);
		}

		public JsonContractResolverAccessor GetContractResolver()
		{
			var contractResolver = _contractResolverAccessor?.Invoke(_instance);
			// The factory is called only with a non-null resolver. When no resolver is readable,
			// null is returned, matching JsonContractResolverAccessor.ResolveContract.
			return contractResolver != null ? _contractResolverAccessorFactory(contractResolver) : null;
		}
	}
}
