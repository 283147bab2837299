using System;
using System.Threading;
using System.Threading.Tasks;
using NordaRel.Requests;

namespace NordaRel.Http
{
    /// <summary>
    /// Http client that is able to send requests and receive responses to or from TeamServer endpoints.
    /// </summary>
    public interface IHttpClient : IDisposable
    {
        /// <summary>
        /// Whether or not the http client and connection to TeamServer is valid
        /// </summary>
        /// <returns></returns>
        bool IsValid();

        /// <summary>
        /// Send synchronously, using the default cancellation token that is cancelled when this object is disposed
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        TeamServerResponse Send(TeamServerBaseRequest request);

        /// <summary>
        /// Send asynchronously, using the default cancellation token that is cancelled when this object is disposed
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request);

        /// <summary>
        /// Send asynchronously, using the cancellation token passed in, that will be cancelled when that cancellation token is cancelled.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="connectionCancellationToken"></param>
        /// <returns></returns>
        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request,
                                           CancellationToken connectionCancellationToken);

    }
}
