using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Requests;

namespace Telrario.TeamServer
{
    /// <summary>
    /// A client that sends requests to the TeamServer and keeps a count of queued requests.
    /// </summary>
    public interface IReportingClient
    {
        /// <summary>
        /// The number of requests still waiting in this client's queue.
        /// </summary>
        int GetQueuedCount();

        TeamServerResponse Send(TeamServerBaseRequest request);

        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request);

        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken);

        /// <summary>
        /// Declared here and not through IDisposable, so a using statement cannot take this type.
        /// </summary>
        void Dispose();
    }
}
