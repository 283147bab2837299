/*
 * Base for the contract wrappers: it holds the wrapped contract object, which derived accessors
 * pass to their reflection delegates.
 */
using DalteNo.Assess.Policy;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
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
