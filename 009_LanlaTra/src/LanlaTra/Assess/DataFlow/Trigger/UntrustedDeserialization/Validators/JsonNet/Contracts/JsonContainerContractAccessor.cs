/*
 * Reads the item type-name-handling setting of a wrapped container contract through a supplied
 * delegate, so the contract's own type is never referenced.
 */
using System;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts {
    public class JsonContainerContractAccessor : JsonContractTypeAccessor {
        public JsonContainerContractAccessor(object instance, Func<object, int?> jsonContainerContractItemTypeNameHandlingAccessor) : base(instance) {
            this.jsonContainerContractItemTypeNameHandlingAccessor = jsonContainerContractItemTypeNameHandlingAccessor;
        }

        /// <summary>
        /// Returns null when no delegate was supplied.
        /// </summary>
        public int? GetItemTypeNameHandling() {
            return jsonContainerContractItemTypeNameHandlingAccessor?.Invoke(Instance);
        }

        private readonly Func<object, int?> jsonContainerContractItemTypeNameHandlingAccessor;
    }
}
