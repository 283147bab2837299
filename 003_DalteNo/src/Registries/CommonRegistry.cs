/*
 * Registers shared utility services. The runtime utility and directory provider are singletons,
 * and the provider is built through an explicitly chosen constructor whose environment and
 * runtime-utility arguments are resolved from the container.
 */
using DalteNo.DryIoc.Extensions;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DryIoc;
using Registrator = DryIoc.Registrator;

namespace DalteNo.Registries
{
    public class CommonRegistry: IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            Registrator.Register<IAgentLangUtil, AgentLangUtil>(container);
            Registrator.Register<IDebounceFactory, DebounceFactory>(container);
            Registrator.Register<IRuntimeUtil, RuntimeUtil>(container, Reuse.Singleton);
            Registrator.Register<ITelrarioDirectoryProvider>(container, Made.Of(() => new TelrarioDirectoryProvider(Arg.Of<IEnvironment>(), Arg.Of<IRuntimeUtil>())), Reuse.Singleton);
        }
    }
}
