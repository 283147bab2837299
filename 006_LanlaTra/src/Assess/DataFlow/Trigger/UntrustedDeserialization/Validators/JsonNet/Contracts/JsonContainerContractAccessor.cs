/*
 * Wraps a contract object together with a delegate that reads its item type-name-handling setting.
 * GetItemTypeNameHandling returns null when no delegate was supplied; otherwise it returns
 * whatever nullable int the delegate yields.
 */
using System;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public class JsonContainerContractAccessor : JsonContractTypeAccessor
    {
        private readonly Func<object, int?> _jsonContainerContractItemTypeNameHandlingAccessor;

        public JsonContainerContractAccessor(object instance, Func<object, int?> jsonContainerContractItemTypeNameHandlingAccessor)
            : base(instance)
        {
            _jsonContainerContractItemTypeNameHandlingAccessor = jsonContainerContractItemTypeNameHandlingAccessor;
        }

        public int? GetItemTypeNameHandling() => _jsonContainerContractItemTypeNameHandlingAccessor?.Invoke(Instance);
    }
}
