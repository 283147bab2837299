using System;
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Services.Commands;
using MediatR;

namespace Telrario.TeamServer.Services
{
    /// <summary>
    /// Interface for a service that handles requests to the TeamServer endpoints.
    /// This service runs in the background and periodically polls a location to
    /// determine if any operations are in queue.
    /// </summary>
    public interface ITeamServerService : IDisposable
    {
        /// <summary>
        /// Start processing of TeamServer write operations
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task Start(CancellationToken cancellationToken);

        /// <summary>
        /// Enqueue a command in the service command queue
        /// </summary>
        /// <param name="command"></param>
        void EnqueueCommand(IRequest<ITeamServerCommandResult> command);
    }
}
