using System;
using System.Threading.Tasks;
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
    }
}
