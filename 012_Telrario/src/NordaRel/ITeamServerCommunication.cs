using NordaRel.Requests;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NordaRel
{
    /// <summary>
    /// Represents sending HTTP requests to the Teamserver
    /// </summary>
    public interface ITeamServerCommunication : IDisposable
    {

        /// <summary>
        /// Enqueue the request to be sent up to Teamserver
        /// <para>Doesn't wait for a response</para>
        /// </summary>
        /// <param name="request"></param>
        void EnqueueRequest(TeamServerBaseRequest request);

        /// <summary>
        /// Send a request to TeamServer and block until the response is returned.
        /// </summary>
        /// <param name="teamServerRequest">Instance of a TeamServerRequest object.</param>
        /// <returns>An instance of a TeamServerResponse object.</returns>
        TeamServerResponse SendRequestAndWaitForResponse(TeamServerBaseRequest teamServerRequest);

        /// <summary>
        /// Send a request to TeamServer and await the response.
        /// </summary>
        /// <param name="teamServerRequest">Instance of a TeamServerRequest object.</param>
        /// <returns>Task TeamServerResponse for current request</returns>
        Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest);

        /// <summary>
        ///  Send a request to TeamServer and await the response with a cancellation token.
        /// </summary>
        /// <param name="teamServerRequest">Instance of a TeamServerRequest object.</param>
        /// <param name="connectionCancellationToken">Cancellation token.</param>
        /// <returns>Task TeamServerResponse for current request</returns>
        Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest, CancellationToken connectionCancellationToken);

    }
}
