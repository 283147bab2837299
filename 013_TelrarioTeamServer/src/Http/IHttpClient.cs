using System;
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Requests;

namespace Telrario.TeamServer.Http
{
    /// <summary>
    /// Send methods report failures through the returned TeamServerResponse rather than by
    /// throwing, per the contract above.
    /// </summary>
    public interface IHttpClient : IDisposable
    {
        /// <summary>
        /// Synchronous: Sends a request and handles the expected response;
        /// Processes any errors and returns an <see cref="TeamServerResponse"/>
        /// </summary>
        TeamServerResponse Send(TeamServerBaseRequest request);
        /// <summary>
        /// Async: Sends a request and handles the expected response;
        /// Processes any errors and returns an <see cref="TeamServerResponse"/>
        /// </summary>
        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request);
        /// <summary>
        /// Async: Sends a request and handles the expected response;
        /// Processes any errors and returns an <see cref="TeamServerResponse"/>
        /// </summary>
        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken);
        /// <summary>
        /// Does the current configuration allow this <see cref="IHttpClient"/> to be valid
        /// </summary>
        bool IsValid();
    }
}
