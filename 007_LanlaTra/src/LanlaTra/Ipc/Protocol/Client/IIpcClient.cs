/*
 * Declares an IPC client that discovers server ids and opens a connection to one by id; the
 * returned IIpcClientConnection carries the message exchange.
 */
namespace LanlaTra.Ipc.Protocol.Client
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IIpcClient
    {
        Task<IIpcClientConnection> Connect(string serverId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Looks for all existing Sensor Ipc servers
        /// </summary>
        Task<IReadOnlyCollection<string>> DiscoverServers(CancellationToken cancellationToken = default);
    }
}
