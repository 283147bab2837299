namespace LanlaTra.Ipc.Protocol.Server.Framing
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Abstraction which at its core has a "string ServerId"
    /// which is how clients communicate and will be segregated
    /// per IIS worker process
    ///
    /// Also, returns IFramingServerConnections as clients connect
    /// </summary>
    public interface IFramingServerListener : IDisposable
    {
        /// <summary>
        /// Waits for the next client to connect.
        /// </summary>
        Task<IFramingServerConnection> Accept(CancellationToken cancellationToken = default);

        /// <summary>
        /// Unique identifier where it's unique per application
        /// and likely unique per process PID
        /// </summary>
        string ServerId { get; }
    }
}
