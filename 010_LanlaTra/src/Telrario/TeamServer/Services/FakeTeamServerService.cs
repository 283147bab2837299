/*
 * Implements the team server service with no work: Start only waits until its token is cancelled,
 * and EnqueueCommand drops each command without running it.
 */
using Telrario.TeamServer.Services.Commands;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace Telrario.TeamServer.Services
{
    public class FakeTeamServerService : ITeamServerService
    {
        public void Dispose()
        {
        }

        public Task Start(CancellationToken cancellationToken)
        {
            return Task.Delay(Timeout.Infinite, cancellationToken);
        }

        public void EnqueueCommand(IRequest<ITeamServerCommandResult> command)
        {
        }
    }
}
