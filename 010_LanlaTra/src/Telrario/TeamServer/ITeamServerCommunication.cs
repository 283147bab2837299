/*
 * Queues a request for later sending, or sends it right away and either blocks until the response
 * arrives or returns a task. One SendRequest overload takes a cancellation token for the
 * connection, and implementations are disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Requests;

namespace Telrario.TeamServer
{
    /// <summary>
    /// Abstracts the queuing and sending of requests to the TeamServer.
    /// </summary>
    public interface ITeamServerCommunication : IDisposable
    {
        void EnqueueRequest(TeamServerBaseRequest request);

        TeamServerResponse SendRequestAndWaitForResponse(TeamServerBaseRequest teamServerRequest);

        Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest);

        Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest, CancellationToken connectionCancellationToken);
    }
}
