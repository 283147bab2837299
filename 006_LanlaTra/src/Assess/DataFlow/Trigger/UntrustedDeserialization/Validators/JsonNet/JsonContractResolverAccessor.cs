/*
 * Wraps a contract-resolver object reached by reflection. ResolveContract passes the held instance
 * and a type to a supplied delegate, then hands any non-null result to a factory that builds the
 * matching contract accessor.
 */
using System;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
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

            _resolveContractAccessor = resolveContractAccessor;
            _jsonContractAccessorFactory = jsonContractAccessorFactory;
            _instance = instance;
        }

        public JsonContractTypeAccessor ResolveContract(Type type)
        {
            // A missing delegate or a null resolver result both make this return null, and the
            // factory is then never called.
            var refValue = _resolveContractAccessor?.Invoke(_instance, type);

            if (refValue != null)
            {
                return _jsonContractAccessorFactory(refValue);
            }

            return null;
        }
    }
}
