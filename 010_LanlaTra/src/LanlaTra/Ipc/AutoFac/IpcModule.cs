/*
 * Registers the IPC server and client components with an Autofac container, mapping each concrete
 * class to its interface or to itself so they can be resolved by constructor injection.
 */
using Autofac;
using LanlaTra.Ipc.Protocol;
using LanlaTra.Ipc.Protocol.Client;
using LanlaTra.Ipc.Protocol.Client.Framing;
using LanlaTra.Ipc.Protocol.Messages;
using LanlaTra.Ipc.Protocol.Server;
using LanlaTra.Ipc.Protocol.Server.Framing;
using LanlaTra.Ipc.Sdk;

namespace LanlaTra.Ipc.AutoFac
{
    public class IpcModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ServerIdGenerator>().As<IServerIdGenerator>();
            // The listener is the only registration marked SingleInstance, so every resolve shares
            // one listener; the others use Autofac's default and yield a new instance per
            // dependency.
            builder.RegisterType<IpcServerListener>().AsSelf().SingleInstance();
            builder.RegisterType<FramingServerListenerFactory>().As<IFramingServerListenerFactory>();

            builder.RegisterType<IpcClient>().As<IIpcClient>();
            builder.RegisterType<FramingClientFactory>().As<IFramingClientFactory>();
            builder.RegisterType<IpcMessagesConverter>().As<IIpcMessagesConverter>();

            builder.RegisterType<IpcContentConverter>().AsSelf();
            builder.RegisterType<TypedIpcClient>().AsSelf();

            base.Load(builder);
        }
    }
}
