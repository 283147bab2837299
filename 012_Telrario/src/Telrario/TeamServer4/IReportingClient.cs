/*
 * Declares the reporting client contract: a count of queued requests, synchronous and asynchronous
 * sending, and disposal.
 */
using DalteNo;
using System.Collections.Concurrent;
using System.Threading;

namespace Telrario.TeamServer4
{
    public interface IReportingClient
    {
        int GetQueuedCount();

        TeamServerResponse Send(Requests.TeamServerBaseRequest request);
        System.Threading.Tasks.Task<TeamServerResponse> SendAsync(Requests.TeamServerBaseRequest request);
        System.Threading.Tasks.Task<TeamServerResponse> SendAsync(Requests.TeamServerBaseRequest request, CancellationToken connectionCancellationToken);
        /// <summary>
        /// Dispose is declared directly rather than through IDisposable, so a using statement
        /// cannot take this interface.
        /// </summary>
        void Dispose();
    }
}
