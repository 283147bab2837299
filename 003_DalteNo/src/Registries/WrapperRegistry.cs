/*
 * Registers thin wrappers over system facilities. The environment, registry and thread-pool
 * wrappers are singletons, and the others use the container's default reuse.
 */
using DalteNo.DryIoc.Extensions;
using DalteNo.Wrappers;
using DryIoc;
using Registrator = DryIoc.Registrator;

namespace DalteNo.Registries
{
    public class WrapperRegistry: IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            Registrator.Register<IClock, Clock>(container);
            Registrator.Register<IDnsWrap, DnsWrap>(container);
            Registrator.Register<IEnvironment, EnvironmentWrap>(container, Reuse.Singleton);
            Registrator.Register<IFile, FileWrap>(container);
			// DryIoc rejects disposable transient registrations by default; this flag permits it,
			// leaving disposal of each file watcher to whoever resolves it.
			Registrator.Register<IFileWatcher, FileWatcherWrap>(container, setup: Setup.With(allowDisposableTransient: true));
            Registrator.Register<IProcess, ProcessWrap>(container);
            Registrator.Register<IRegistry, RegistryWrap>(container, Reuse.Singleton);
            Registrator.Register<IThreadPoolWrap, ThreadPoolWrap>(container, Reuse.Singleton);
        }
    }
}
