/*
 * Autofac module that maps each wrapper interface to its implementation, so other code can resolve
 * the interfaces from the container.
 */
using Autofac;
using DalteNo.Autofac;
using DalteNo.Wrappers;

namespace DalteNo.Registries
{
    public class WrapperRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register<IClock, Clock>();
            builder.Register<IConsole, ConsoleWrap>();
            builder.Register<IDateTime, DateTimeWrap>();
            builder.Register<IDnsWrap, DnsWrap>();
            // Only this registration and the thread pool one pass Reuse.Singleton; the other
            // registrations take the default of the Register extension.
            builder.Register<IEnvironment, EnvironmentWrap>(Reuse.Singleton);
            builder.Register<IFile, FileWrap>();
            builder.Register<IFileWatcher, FileWatcherWrap>();
            builder.Register<IProcessWrap, ProcessWrap>();
            builder.Register<IRegistry, RegistryWrap>();
            builder.Register<ITaskWrap, TaskWrap>();
            builder.Register<IThreadPool, ThreadPoolWrap>(Reuse.Singleton);
        }
    }
}
