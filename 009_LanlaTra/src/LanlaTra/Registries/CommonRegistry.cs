/*
 * Maps the clock, debounce-factory and language-utility interfaces to their concrete types in the
 * DryIoc container. No reuse argument is passed, so the container's default reuse applies.
 */
using DryIoc;
using DalteNo.DryIoc.Extensions;


namespace LanlaTra.Registries
{
    public class CommonRegistry : IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            container.Register<DalteNo.Wrappers.IClock, DalteNo.Wrappers.Clock>();
            container.Register<DalteNo.IDebounceFactory, DalteNo.DebounceFactory>();
            container.Register<DalteNo.Utilities.IAgentLangUtil, DalteNo.Utilities.AgentLangUtil>();
        }
    }
}
