/*
 * Wraps a contract of no recognised kind and exposes nothing beyond the instance.
 */
namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public class JsonUnknownContractAccessor : JsonContractTypeAccessor
    {
        public JsonUnknownContractAccessor(object instance)
            : base(instance)
        {
        }
    }
}
