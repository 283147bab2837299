/*
 * Wraps an untyped contract resolver object in delegates, so callers can resolve a contract for a
 * type without a compile-time reference to the resolver's type. ResolveContract passes the stored
 * instance and the requested type to the resolve delegate, then gives any non-null result to the
 * factory, which wraps it as a JsonContractTypeAccessor.
 */
using System;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    public class JsonContractResolverAccessor
    {
        private readonly object _instance;
        private readonly Func<object, Type, object> _resolveContractAccessor;
        private readonly Func<object, JsonContractTypeAccessor> _jsonContractAccessorFactory;

        public JsonContractResolverAccessor(
            object instance,
            Func<object, Type, object> resolveContractAccessor,
            Func<object, JsonContractTypeAccessor> jsonContractAccessorFactory)
        
        {
            _resolveContractAccessor = resolveContractAccessor;
            _jsonContractAccessorFactory = jsonContractAccessorFactory;
            _instance = instance;
        }

        public JsonContractTypeAccessor ResolveContract(Type type)
        {
            // Without a resolve delegate this returns null, the same result as a resolver that
            // found no contract.
            if (_resolveContractAccessor == null)
            {
                return null;
            }
            
            var result = _resolveContractAccessor(_instance, type);
            
            // A null contract is returned as is rather than passed to the factory.
            if(result == null)
            {
                return null;
            }

            return _jsonContractAccessorFactory(result);
        }
    }
}
