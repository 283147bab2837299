/*
 * Wraps a contract object that has no member delegates and holds only the instance.
 */
namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts {
    public class JsonUnknownContractAccessor : JsonContractTypeAccessor {
        public JsonUnknownContractAccessor(object instance): base(instance) {}
    }
}
