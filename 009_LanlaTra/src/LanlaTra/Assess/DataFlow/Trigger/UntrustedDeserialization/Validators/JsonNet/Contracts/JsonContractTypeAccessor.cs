/*
 * Base that stores the wrapped contract object, which subclasses pass to their delegates.
 */
namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts {
    public abstract class JsonContractTypeAccessor {
        protected JsonContractTypeAccessor(object instance) {
            Instance = instance;
        }

        protected object Instance { get; }
    }
}
