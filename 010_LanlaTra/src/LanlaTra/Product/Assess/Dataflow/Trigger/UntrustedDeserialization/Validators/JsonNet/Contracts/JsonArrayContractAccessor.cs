/*
 * Wraps an untyped array contract object and reads its collection item type through an injected
 * delegate, on top of the item type-name handling inherited from the container accessor.
 */
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public class JsonArrayContractAccessor : JsonContainerContractAccessor
    {
        private readonly Func<object, Type> _jsonArrayCollectionItemTypeAccessor;

        public JsonArrayContractAccessor(object instance, Func<object, int?>? jsonContainerContractItemTypeNameHandlingAccessor, Func<object, Type>? jsonArrayCollectionItemTypeAccessor)
            : base(instance, jsonContainerContractItemTypeNameHandlingAccessor)
        {
            _jsonArrayCollectionItemTypeAccessor = jsonArrayCollectionItemTypeAccessor;
        }

        /// <summary>
        /// Returns null when no delegate was supplied.
        /// </summary>
        public Type? GetCollectionItemType() => _jsonArrayCollectionItemTypeAccessor?.Invoke(Instance);
    }
}
