using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using Telrario.TeamServer4.Requests;

namespace Telrario.TeamServer4
{
    /// <summary>
    /// Wraps the reporting client; EnqueueRequest and SendRequestAndWaitForResponse both pass
    /// straight to the same Send call.
    /// </summary>
    public class TeamServerCommunication : ITeamServerCommunication, IDisposable
    {
        private IReportingClient _reportingClient;
        private bool _disposed;

        public TeamServerCommunication(IReportingClient reportingClient) => _reportingClient = reportingClient;

        /// <summary>
        /// Enqueue the request. Should have low latency.
        /// </summary>
        public void EnqueueRequest(TeamServerBaseRequest request) => _reportingClient.Send(request);

        /// <summary>
        /// Send the request and wait for the asynchronous response. THIS HAS HIGH LATENCY.
        /// </summary>
        public TeamServerResponse SendRequestAndWaitForResponse(TeamServerBaseRequest request) =>
            _reportingClient.Send(request);

        /// <summary>
        /// Send the request and asynchronously wait for the response. THIS HAS HIGH LATENCY.
        /// </summary>
        public async Task<TeamServerResponse> SendRequest(TeamServerBaseRequest request) =>
            await _reportingClient.SendAsync(request);

        /// <summary>
        /// Send the request and asynchronously wait for the response. THIS HAS HIGH LATENCY.
        /// </summary>
        public async Task<TeamServerResponse> SendRequest(TeamServerBaseRequest request, CancellationToken connectionCancellationToken) =>
            await _reportingClient.SendAsync(request, connectionCancellationToken);

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) .
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call with disposing set releases the client; later calls do nothing
        /// because _disposed stays true.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && _reportingClient != null)
                {
                    _reportingClient.Dispose();
                    // Clearing the field lets a repeated dispose skip the client, but any send
                    // after disposal will hit a null client.
                    _reportingClient = null;
                }
            }
            // Set even when disposing is false, so a later Dispose(true) would never release the
            // client.
            _disposed = true;
        }
    }
}
