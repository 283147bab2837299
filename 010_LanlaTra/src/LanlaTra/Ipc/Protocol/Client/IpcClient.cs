/*
 * Opens client connections to IPC servers by id. A framing client is taken from the factory,
 * connected, and then wrapped together with the message converter into a connection object. Server
 * discovery is passed straight through to the factory.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Ipc.Protocol.Client.Framing;
using LanlaTra.Ipc.Protocol.Messages;

namespace LanlaTra.Ipc.Protocol.Client
{
    public class IpcClient : IIpcClient
    {
        private readonly IFramingClientFactory _factory;
        private readonly IIpcMessagesConverter _converter;

        public IpcClient(IFramingClientFactory factory, IIpcMessagesConverter converter)
        {
            _factory = factory;
            _converter = converter;
        }

        public async Task<IIpcClientConnection> Connect(string serverId, CancellationToken cancellationToken = default)
        {
            var client = _factory.Create();
            // If connecting throws or is cancelled, the raw framing client is disposed before the
            // exception is rethrown, because no connection object has taken ownership of it yet.
            try
            {
                await client.Connect(serverId, cancellationToken);
                // On success, the returned connection owns the framing client and disposes it when
                // the connection itself is disposed.
                return new IpcClientConnection(client, _converter);
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        public async Task<IReadOnlyCollection<string>> DiscoverServers(CancellationToken cancellationToken = default)
        {
            return await _factory.DiscoverServers(cancellationToken);
        }
    }
}
