/*
 * Autofac module that maps each wrapper interface to its implementation, so that Autofac calls
 * Load to add these pairs to a ContainerBuilder.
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
            builder.Register<IConsole, ConsoleWrap>();
            builder.Register<IClock, Clock>();
            builder.Register<IFile, FileWrap>();
            builder.Register<IFileWatcher, FileWatcherWrap>();
            // Only the thread pool and environment wrappers pass Reuse.Singleton; the other
            // registrations keep whatever reuse the Register extension applies by default.
            builder.Register<IThreadPool, ThreadPoolWrap>(Reuse.Singleton);
            builder.Register<IEnvironment, EnvironmentWrap>(Reuse.Singleton);
            builder.Register<IDnsWrap, DnsWrap>();
            builder.Register<IDateTime, DateTimeWrap>();
            builder.Register<ITaskWrap, TaskWrap>();
            builder.Register<IProcessWrap, ProcessWrap>();
            builder.Register<IRegistry, RegistryWrap>();
        }
    }
}
