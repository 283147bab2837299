using System;
using System.Threading.Tasks;
using Autofac;
using LanlaTra.Ipc.AutoFac;
using LanlaTra.Ipc.Protocol.Server;
using LanlaTra.Ipc.Protocol;
using LanlaTra.Ipc.Protocol.Client;
using LanlaTra.Ipc.Protocol.Messages;
using LanlaTra.Ipc.Sdk;
using LanlaTra.Ipc.Sdk.Models;
using Telrario.Stubs.IpcPeer;
using Xunit;

namespace Telrario.Agent.Tests.CoreInfra
{
    /// <summary>
    /// The agent's IPC client (typed client, framing over a Unix socket, message converter) against
    /// the companion-service stand-in in stubs/IpcPeer.
    /// </summary>
    public class IpcTests
    {
        private static TypedIpcClient CreateClient()
        {
            return new TypedIpcClient(new IpcClient(new FramingClientFactory(), new IpcMessagesConverter()), new IpcContentConverter());
        }

        [Fact]
        public async Task Client_finds_the_peer_and_round_trips_ping_and_echo()
        {
            var serverId = new ServerIdGenerator().Generate();
            using (var peer = new IpcPeer(serverId))
            {
                var client = CreateClient();

                Assert.Contains(serverId, await client.DiscoverServers());
                Assert.Equal("Pong!", (await client.V1Ping(serverId)).Result);
                Assert.Equal("hello", (await client.V1GetEcho(serverId, new V1EchoRequestContent { Value = "hello" })).Result);
                Assert.Equal(new[] { "v1/ping", "v1/echo" }, peer.ReceivedPaths);
            }
        }

        [Fact]
        public async Task Unknown_path_answered_404_throws()
        {
            var serverId = new ServerIdGenerator().Generate();
            using (new IpcPeer(serverId))
            {
                var ex = await Assert.ThrowsAsync<Exception>(() =>
                    CreateClient().Send<V1PingRequestContent, V1PingResponseContent>(serverId, "v1/unknown", new V1PingRequestContent()));

                Assert.Contains("404", ex.Message);
            }
        }

        [Fact]
        public async Task Container_built_from_IpcModule_gives_a_working_client_and_one_shared_listener()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new IpcModule());
            using (var container = builder.Build())
            {
                var listener = container.Resolve<IpcServerListener>();
                Assert.Same(listener, container.Resolve<IpcServerListener>());

                var client = container.Resolve<TypedIpcClient>();
                Assert.Contains(listener.ServerId, await client.DiscoverServers());

                var serverId = container.Resolve<IServerIdGenerator>().Generate();
                using (new IpcPeer(serverId))
                {
                    Assert.Equal("Pong!", (await client.V1Ping(serverId)).Result);
                }
            }
        }

        [Fact]
        public async Task Agent_listener_receives_a_request_and_answers_on_the_same_connection()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new IpcModule());
            using (var container = builder.Build())
            {
                var listener = container.Resolve<IpcServerListener>();
                var accepting = listener.Accept();

                using (var client = await container.Resolve<IIpcClient>().Connect(listener.ServerId))
                using (var server = await accepting)
                {
                    var request = new IpcRequestMessage(Guid.NewGuid(), "v1/ping", null, new byte[] { 1, 2 });
                    await client.Write(request, default);

                    var received = Assert.IsType<SuccessfulIpcServerReceiveResult>(await server.Receive());
                    Assert.Equal("v1/ping", received.Message.Path);
                    Assert.Equal(new byte[] { 1, 2 }, received.Message.Content);

                    await server.Send(new IpcResponseMessage(received.Message.MessageId, 200, null, new byte[] { 3 }));
                    var response = await client.Read(default);
                    Assert.Equal(request.MessageId, response.MessageId);
                    Assert.Equal(200, response.StatusCode);
                }
            }
        }
    }
}
