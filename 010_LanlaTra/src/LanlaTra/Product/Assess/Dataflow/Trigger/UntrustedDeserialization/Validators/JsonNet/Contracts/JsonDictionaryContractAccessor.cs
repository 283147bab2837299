/*
 * Wraps an untyped dictionary contract object and reads its key and value types through two
 * optional delegates, on top of the item type-name handling inherited from the container accessor.
 * Each getter works independently, so a missing delegate for one type does not affect the other.
 */
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public class JsonDictionaryContractAccessor : JsonContainerContractAccessor
    {
        private readonly Func<object, Type>? _jsonDictionaryKeyTypeAccessor;

        private readonly Func<object, Type>? _jsonDictionaryValueTypeAccessor;

        public JsonDictionaryContractAccessor(object instance, Func<object, int?>? jsonContainerContractItemTypeNameHandlingAccessor, Func<object, Type>? jsonDictionaryKeyTypeAccessor, Func<object, Type>? jsonDictionaryValueTypeAccessor)
            : base(instance, jsonContainerContractItemTypeNameHandlingAccessor)
        {
            _jsonDictionaryKeyTypeAccessor = jsonDictionaryKeyTypeAccessor;
            _jsonDictionaryValueTypeAccessor = jsonDictionaryValueTypeAccessor;
        }

        /// <summary>
        /// Returns null when no key-type delegate was supplied.
        /// </summary>
        public Type? GetDictionaryKeyType() => _jsonDictionaryKeyTypeAccessor?.Invoke(Instance);

        /// <summary>
        /// Returns null when no value-type delegate was supplied.
        /// </summary>
        public Type? GetDictionaryValueType() => _jsonDictionaryValueTypeAccessor?.Invoke(Instance);
    }
}
