/*
 * Base for contract wrappers, holding the late-bound contract instance that derived accessors pass
 * to their delegates.
 */
namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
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
