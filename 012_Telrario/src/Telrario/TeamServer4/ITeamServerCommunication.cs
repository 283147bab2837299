/*
 * Declares server communication: enqueue a request with no response returned, send and block for
 * the response, or send asynchronously with an optional cancellation token; implementations are
 * disposable.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using Telrario.TeamServer4.Requests;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Telrario.TeamServer4
{
    public interface ITeamServerCommunication : IDisposable
    {
        void EnqueueRequest(TeamServerBaseRequest request);
        /// <summary>
        /// Returns the response to the caller, which blocks until it arrives.
        /// </summary>
        TeamServerResponse SendRequestAndWaitForResponse(TeamServerBaseRequest teamServerRequest);
        Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest);
        Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest, CancellationToken connectionCancellationToken);
    }
}
