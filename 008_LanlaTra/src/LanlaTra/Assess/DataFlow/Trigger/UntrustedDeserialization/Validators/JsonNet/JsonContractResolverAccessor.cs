using System;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    /// <summary>
    /// Accessor for JsonSerializer.Serializer.ContractResolver to programmatically access properties of the
    /// Serializer's ContractResolver.
    /// </summary>
    public class JsonContractResolverAccessor
    {
        /// <summary>
        /// The wrapped contract resolver is kept as a plain object so this class never needs a
        /// compile-time reference to the JSON library's types.
        /// </summary>
        private readonly object _instance;
        private readonly Func<object, JsonContractTypeAccessor> _jsonContractAccessorFactory;
        /// <summary>
        /// May be null, in which case every ResolveContract call returns null without touching the
        /// instance.
        /// </summary>
        private readonly Func<object, Type, object> _resolveContractAccessor;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonContractResolverAccessor"/> class.
        /// </summary>
        /// <param name="instance">Instance of JsonSerializer.Serializer.ContractResolver</param>
        /// <param name="resolveContractAccessor">Optional - function that resolves a JsonContract programmatically</param>
        /// <param name="jsonContractAccessorFactory">Function that creates a JsonContractAccessor from the input object</param>
        public JsonContractResolverAccessor(object instance, 
                                            Func<object, Type, object> resolveContractAccessor,
                                            Func<object, JsonContractTypeAccessor> jsonContractAccessorFactory)
        {
            _instance = instance;
            _resolveContractAccessor = resolveContractAccessor;
            _jsonContractAccessorFactory = jsonContractAccessorFactory;
        }

        /// <summary>
        /// Attempts to resolve an object's JsonContract from its type.
        /// </summary>
        /// <param name="type">Type of object to resolve</param>
        /// <returns>A contract if resolved, otherwise null.</returns>
        public JsonContractTypeAccessor ResolveContract(Type type)
        {
            // The resolve function is skipped when absent, so a missing resolver behaves the same
            // as a type with no contract.
            var resolveContractType = _resolveContractAccessor?.Invoke(_instance, type);

            // The factory is only called with a non-null contract, so factories need not handle
            // null input.
            if (resolveContractType != null)
            {
                // No null check guards the factory itself; it must be supplied whenever a resolve
                // function is.
                return _jsonContractAccessorFactory(resolveContractType);
            }

            return null;
        }
    }
}
