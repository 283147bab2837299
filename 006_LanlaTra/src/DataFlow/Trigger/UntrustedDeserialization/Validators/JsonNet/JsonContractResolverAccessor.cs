/*
 * Wraps a contract resolver held as a plain object. ResolveContract passes the instance and the
 * requested type to a resolve delegate, then turns any non-null result into a
 * JsonContractTypeAccessor through a factory delegate. Both delegates are supplied by the caller
 * and stored unchanged.
 */
using System;
using LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    /// <summary>
    ///     https://www.newtonsoft.com/json/help/html/T_Newtonsoft_Json_Serialization_IContractResolver.htm
    /// </summary>
    /// <remarks>
    ///     Contract resolver MUST NOT be shared, it needs to be generated every time.
    /// </remarks>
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
            // A null resolve delegate yields null here, so the method returns null rather than
            // throwing. The factory is invoked only on a non-null result and is not itself
            // null-checked.
            object result = _resolveContractAccessor?.Invoke(_instance, type);

            return
                result != null
                    ? _jsonContractAccessorFactory.Invoke(result)
                    : null;
        }
    }
}
