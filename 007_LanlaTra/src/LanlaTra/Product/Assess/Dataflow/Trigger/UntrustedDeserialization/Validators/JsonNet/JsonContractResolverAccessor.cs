/*
 * Wraps an untyped contract-resolver object and resolves per-type contracts through delegates
 * supplied at construction, so callers never name the resolver's own type. ResolveContract passes
 * the held instance and the requested Type to the resolve delegate and wraps any non-null result
 * with the factory.
 */
using System;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    public class JsonContractResolverAccessor
    {
        private readonly object _instance;

        private readonly Func<object, JsonContractTypeAccessor> _jsonContractAccessorFactory;

        private readonly Func<object, Type, object> _resolveContractAccessor;

        public JsonContractResolverAccessor(
            object instance,
            Func<object, Type, object> resolveContractAccessor,
            Func<object, JsonContractTypeAccessor> jsonContractAccessorFactory)
        {
            _instance = instance;
            _resolveContractAccessor = resolveContractAccessor;
            _jsonContractAccessorFactory = jsonContractAccessorFactory;
        }

        public JsonContractTypeAccessor ResolveContract(Type type)
        {
            // A null resolve delegate gives null here instead of throwing; the factory is then
            // skipped, so an unresolved contract reaches the caller as null.
            object contractInstance = _resolveContractAccessor?.Invoke(_instance, type);

            return contractInstance != null ? _jsonContractAccessorFactory(contractInstance) : null;
        }
    }
}
