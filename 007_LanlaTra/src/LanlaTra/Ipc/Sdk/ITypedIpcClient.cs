namespace LanlaTra.Ipc.Sdk
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Models;

    /// <summary>
    /// Request paths that client and server must agree on.
    /// </summary>
    public static class IpcPaths
    {
        public const string V1PingPath = "v1/ping";
        public const string V1EchoPath = "v1/echo";
        public const string V1MetadataPath = "v1/metadata";
    }

    public interface ITypedIpcClient
    {
        /// <summary>
        /// Looks for all existing Sensor Ipc servers
        /// </summary>
        Task<IReadOnlyCollection<string>> DiscoverServers(
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Fetches metadata from the agent with a PID match against <param name="serverId"/>
        /// </summary>
        Task<V1MetadataResponseContent> V1GetMetadata(
            string serverId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Ping requests must have a PID match against <param name="serverId"/>
        /// </summary>
        Task<V1PingResponseContent> V1Ping(
            string serverId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Echo requests have no PID matching against <param name="serverId"/>
        /// </summary>
        Task<EchoResponseContent> V1GetEcho(
            string serverId,
            V1EchoRequestContent content,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Generic send; the typed V1 methods go through paths defined in IpcPaths.
        /// </summary>
        Task<TResponse> Send<TRequest, TResponse>(string serverId,
            string path, TRequest body,
            CancellationToken cancellationToken = default)
            where TRequest : IIpcRequestContent
            where TResponse : IIpcResponseContent;
    }
}
