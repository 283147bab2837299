/*
 * Wraps an opaque serializer object and reads its two binders, its type-name handling and its
 * contract resolver through optional delegates given at construction. Each getter returns null
 * when its delegate is absent. GetContractResolver also passes a non-null resolver through the
 * factory, giving a JsonContractResolverAccessor whose ResolveContract leads on to per-type
 * contract accessors.
 */
#nullable enable
namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet {
	public class JsonSerializerAccessor {
		private readonly object inner;

		private readonly System.Func<object, object?>? modernBinderAccessor;
		private readonly System.Func<object, object?>? legacyBinderAccessor;
		/// <summary>
		/// Unlike the other delegates, this one returns a non-nullable int. GetTypeNameHandling
		/// lifts it to int? so that null can still mean no delegate was supplied.
		/// </summary>
		private readonly System.Func<object, int>? typeNameHandlingAccessor;
		private readonly System.Func<object, object?>? contractResolverAccessor;
		private readonly System.Func<object, JsonContractResolverAccessor> contractResolverAccessorFactory;

		public JsonSerializerAccessor(object instance,
			System.Func<object, object?>? modernBinderAccessor,
			System.Func<object, object?>? legacyBinderAccessor,
			System.Func<object, int>? typeNameHandlingAccessor,
			System.Func<object, object?>? contractResolverAccessor,
			System.Func<object, JsonContractResolverAccessor> contractResolverAccessorFactory
			) {
			this.inner = instance;

			this.modernBinderAccessor = modernBinderAccessor;
			this.legacyBinderAccessor = legacyBinderAccessor;
			this.typeNameHandlingAccessor = typeNameHandlingAccessor;
			this.contractResolverAccessor = contractResolverAccessor;
			this.contractResolverAccessorFactory = contractResolverAccessorFactory;
		}

		public object? GetSerializationBinder() {
			if (modernBinderAccessor is null) {
				return null;
			}
			return modernBinderAccessor(inner);
		}

		/// <summary>
		/// The legacy binder and the serialization binder come from two separate delegates. Either,
		/// both or neither may yield a value, and each getter reports its own binder independently.
		/// </summary>
		public object? GetBinder() {
			if (legacyBinderAccessor is null) {
				return null;
			}
			return legacyBinderAccessor(inner);
		}

		public int? GetTypeNameHandling() {
			if (typeNameHandlingAccessor is null) {
				return null;
			}
			return typeNameHandlingAccessor(inner);
		}

		public JsonContractResolverAccessor? GetContractResolver() {
			if (contractResolverAccessor is null) {
				return null;
			}
			var result = contractResolverAccessor(inner);
			if (result is null) {
				return null;
			}
			return contractResolverAccessorFactory(result);
		}
	}
}
