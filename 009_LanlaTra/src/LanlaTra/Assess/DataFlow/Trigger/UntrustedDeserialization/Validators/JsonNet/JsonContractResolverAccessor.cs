/*
 * Wraps an opaque contract-resolver object and resolves per-type contracts through an injected
 * delegate, then hands each non-null result to an injected factory so callers get a
 * JsonContractTypeAccessor instead of the raw object.
 */
#nullable enable
using System;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet {
	public class JsonContractResolverAccessor {
		private readonly object inner;

		private readonly Func<object, Type, object?>? resolveContractAccessor;
		private readonly Func<object, JsonContractTypeAccessor> jsonContractAccessorFactory;

		public JsonContractResolverAccessor(object instance,
			Func<object, Type, object?>? resolveContractAccessor,
			Func<object, JsonContractTypeAccessor> jsonContractAccessorFactory) {
			this.resolveContractAccessor = resolveContractAccessor;
			this.jsonContractAccessorFactory = jsonContractAccessorFactory;
			this.inner = instance;
		}

		/// <summary>
		/// Returns null when no resolve delegate was supplied or when the delegate yields null for
		/// this type. The factory is invoked only on a non-null result.
		/// </summary>
		public JsonContractTypeAccessor? ResolveContract(Type type) {
			if (resolveContractAccessor is null) {
				return null;
			}
			var result = resolveContractAccessor(inner, type);
			if (result is null) {
				return null;
			}
			return jsonContractAccessorFactory(result);
		}
	}
}
