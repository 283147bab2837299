/*
 * Accessor for a contract object that has no delegates and holds only the base class's instance.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public class JsonUnknownContractAccessor : JsonContractTypeAccessor
    {
        public JsonUnknownContractAccessor(object instance)
            : base(instance)
        {
        }
    }
}
