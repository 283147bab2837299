/*
 * Declares a disposable client that connects to a server by id, exchanges whole frames as byte
 * arrays and lists server ids; every call accepts an optional cancellation token.
 */
namespace LanlaTra.Ipc.Protocol.Client.Framing
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IFramingClient : IDisposable
    {
        Task Connect(string serverId, CancellationToken cancellationToken = default);

        Task<byte[]> ReadFrame(CancellationToken cancellationToken = default);
        Task WriteFrame(byte[] bytes, CancellationToken cancellationToken = default);

        Task<IReadOnlyCollection<string>> DiscoverServers(CancellationToken cancellationToken = default);
    }
}
