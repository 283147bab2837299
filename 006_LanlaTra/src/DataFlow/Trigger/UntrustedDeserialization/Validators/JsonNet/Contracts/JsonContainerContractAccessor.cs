/*
 * Wraps a Json.NET container contract and reads its item type-name handling through a late-bound
 * delegate supplied at construction.
 */
using System;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public class JsonContainerContractAccessor : JsonContractTypeAccessor
    {
        private readonly Func<object, int?> _jsonContainerContractItemTypeNameHandlingAccessor;

        public JsonContainerContractAccessor(object instance, Func<object, int?> jsonContainerContractItemTypeNameHandlingAccessor)
            : base(instance)
        {
            _jsonContainerContractItemTypeNameHandlingAccessor = jsonContainerContractItemTypeNameHandlingAccessor;
        }

        public int? GetItemTypeNameHandling()
        {
            // Gives null when no delegate was bound, and also when the contract's setting is
            // unset.
            return _jsonContainerContractItemTypeNameHandlingAccessor?.Invoke(Instance);
        }
    }
}
