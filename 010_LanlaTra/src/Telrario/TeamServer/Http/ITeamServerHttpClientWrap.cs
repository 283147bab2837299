using System;
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Requests;

namespace Telrario.TeamServer.Http
{
    /// <summary>
    /// Provides abstractions for interacting with a TeamServer server endpoint from the agent side. This type
    /// utilizes an HttpClient instance that is configured to interact with a server endpoint. All
    /// requests that could be sent to a server being handled by this type instance are assumed to
    /// be concurrently sendable.
    /// </summary>
    public interface ITeamServerHttpClientWrap : IDisposable
    {
        /// <summary>
        /// Synchronous variant of TeamServerHttpClientWrap.SendAsync(TeamServerBaseRequest)
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        TeamServerResponse Send(TeamServerBaseRequest request);

        /// <summary>
        /// Converts the given TeamServerBaseRequest into an HttpRequestMessage and sends that
        /// instace to a configured TeamServer server endpoint accordingly. This method assumes local cancellation
        /// will not be requested.
        /// 
        /// This method is not threadsafe.
        /// </summary>
        /// <param name="request">The TeamServerBaseRequest instance to send.</param>
        /// <returns>A TeamServerResponse instance that abstracts behaviors possibly needed
        /// during a send/receive operation.</returns>
        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request);

        /// <summary>
        /// Converts the given TeamServerBaseRequest into an HttpRequestMessage and sends that
        /// instace to a configured TeamServer server endpoint accordingly.
        /// 
        /// This method is not threadsafe.
        /// </summary>
        /// <param name="request">The TeamServerBaseRequest instance to send.</param>
        /// <param name="connectionCancellationToken">A CancellationToken instance provided by the TeamServerClient
        /// instance that will allow cancelling an operation requested by that particular instance. This is needed
        /// in particular during agent side server shutdown.
        /// </param>
        /// <returns>A TeamServerResponse instance that abstracts behaviors possibly needed
        /// during a send/receive operation.</returns>
        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken);

        /// <summary>
        /// Tells callers whether this wrapper may still be used; check it before reusing a cached
        /// instance.
        /// </summary>
        bool IsValid();
    }
}
