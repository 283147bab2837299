/*
 * Fallback wrapper for contracts that are neither container nor object contracts; it exposes no
 * settings.
 */
namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public class JsonUnknownContractAccessor : JsonContractTypeAccessor
    {
        public JsonUnknownContractAccessor(object instance)
            : base(instance)
        {
        }
    }
}
