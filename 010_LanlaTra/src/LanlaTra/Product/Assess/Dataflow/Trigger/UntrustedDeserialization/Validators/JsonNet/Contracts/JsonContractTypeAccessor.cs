/*
 * Base for accessors that hold an untyped contract object and pass it to their delegates.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public abstract class JsonContractTypeAccessor
    {
        protected object Instance { get; }

        protected JsonContractTypeAccessor(object instance)
        {
            Instance = instance;
        }
    }
}
