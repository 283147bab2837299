namespace LanlaTra.Ipc.Protocol.Client.Framing
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// This is a factory that creates a socket client (if one doesn't already exist)
    /// and reuses the same client across clients.  It's to mitigate the cost of
    /// acquiring a handle on each attempt to connect to the IPC pipe
    ///
    /// We can't create (even lazily) the client on DI because DI is constructed
    /// early and before this sensor will be initialized (so we can override certain
    /// settings).
    /// </summary>
    public interface IFramingClientFactory
    {
        /// <summary>
        /// Creates a framing client to be reused (and handles un-initialized factories)
        /// </summary>
        IFramingClient Create();

        /// <summary>
        /// Discovers the server: see <see cref="IFramingClient.DiscoverServers"/>
        /// </summary>
        Task<IReadOnlyCollection<string>> DiscoverServers(
            CancellationToken cancellationToken = default);
    }
}
