/*
 * Adds item type-name handling, read as a nullable int from the wrapped contract object through an
 * optional delegate, to the base accessor.
 */
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public class JsonContainerContractAccessor : JsonContractTypeAccessor
    {
        private readonly Func<object, int?>? _jsonContainerContractItemTypeNameHandlingAccessor;

        public JsonContainerContractAccessor(object instance, Func<object, int?>? jsonContainerContractItemTypeNameHandlingAccessor)
            : base(instance)
        {
            _jsonContainerContractItemTypeNameHandlingAccessor = jsonContainerContractItemTypeNameHandlingAccessor;
        }

        /// <summary>
        /// Yields null either when no delegate was supplied or when the delegate itself returns
        /// null.
        /// </summary>
        public int? GetItemTypeNameHandling() => _jsonContainerContractItemTypeNameHandlingAccessor?.Invoke(Instance);
    }
}
