using System;
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Requests;
using JetBrains.Annotations;

namespace Telrario.TeamServer
{
    /// <summary>
    /// Provides methods for communicating with a TeamServer.
    /// </summary>
    [UsedImplicitly]
    public class TeamServerCommunication : ITeamServerCommunication, IDisposable
    {
        /// <summary>
        /// Owned by this instance: Dispose disposes it, so the client must not be shared with a
        /// longer-lived owner.
        /// </summary>
        private IReportingClient _reportingClient;

        /// <summary>
        /// Guards against disposing the reporting client twice when Dispose is called more than
        /// once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Instantiates a new instance of the team server communication provider.
        /// </summary>
        /// <param name="reportingClient">Provides  behavior for sending requests to the TeamServer.</param>
        public TeamServerCommunication(IReportingClient reportingClient) =>
            _reportingClient = reportingClient;

        /// <summary>
        /// Enqueues a request to send to the TeamServer.
        /// </summary>
        /// <param name="request">The request to enqueue.</param>
        public void EnqueueRequest(TeamServerBaseRequest request) => _reportingClient.Send(request);

        /// <summary>
        /// Sends a request  to the TeamServer. Blocks the thread until a response is received.
        /// </summary>
        /// <param name="request">The request to enqueue.</param>
        public TeamServerResponse SendRequestAndWaitForResponse(TeamServerBaseRequest request) =>
            _reportingClient.Send(request);

        /// <summary>
        /// Sends a request to the TeamServer. Doesn't block.
        /// </summary>
        /// <param name="request">The request to enqueue</param>
        public async Task<TeamServerResponse> SendRequest(TeamServerBaseRequest request) =>
            await _reportingClient.SendAsync(request);

        /// <inheritdoc cref="SendRequest(Telrario.TeamServer.Requests.TeamServerBaseRequest)"/>
        /// <param name="connectionCancellationToken">Allows a caller to cancel the request</param>
        public async Task<TeamServerResponse> SendRequest(TeamServerBaseRequest request,
            CancellationToken connectionCancellationToken) =>
            await _reportingClient.SendAsync(request, connectionCancellationToken);

        /// <summary>
        /// Public dispose path; passes true so the managed reporting client is released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppresses finalization because the reporting client is already disposed here.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Idempotent: a second call returns early. Only the disposing path touches the reporting
        /// client.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Dispose still calls this if the constructor received a null client, so a null
                // argument fails here.
                _reportingClient.Dispose();
            }

            // Set even when disposing is false, so a later call from the public path will not
            // dispose the client.
            _disposed = true;
        }
    }
}
