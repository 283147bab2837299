/*
 * Defines the MediatR command and handler that send application inventory. The command copies the
 * server and application identifiers from the DTO into its routing properties and wraps the DTO as
 * the typed request body. The handler passes these to the client's ApplicationInventory call, and
 * the base HandleCommand turns the HTTP response into a command result.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.SensorsMessages;
using Telrario.TeamServer4.Clients.TeamServer;
using Telrario.TeamServer4.Clients.TeamServer.Models;
using MediatR;

namespace Telrario.TeamServer4.Services.Commands
{
	public class SendApplicationInventoryCommand : TeamServerCommand<ApplicationInventory>
	{
		public SendApplicationInventoryCommand(ITeamServerClient client, ApplicationInventoryDTO appInventory)
			: base(client)
		{
			AppName = appInventory.AppName;
			ServerHostName = appInventory.ServerHostName;
			ServerPath = appInventory.ServerPath;
			ServerType = appInventory.ServerType;
			AppLanguage = appInventory.AppLanguage;
			// The application path comes from the DTO's virtual path.
			AppPath = appInventory.AppVirtualPath;
			RequestBody = new ApplicationInventory(appInventory);
		}
	}

	public class SendApplicationInventoryHandler : TeamServerCommandHandler, IRequestHandler<SendApplicationInventoryCommand, ITeamServerCommandResult>
	{
		public async Task<ITeamServerCommandResult> Handle(SendApplicationInventoryCommand request, CancellationToken cancellationToken)
		{
			return await base.HandleCommand(async () =>
			{
				// The routing properties go first, then the body; ConfigureAwait(false) avoids
				// resuming on a captured context.
				return await request.Client.ApplicationInventory(request.ServerHostName, request.ServerPath, request.ServerType, request.AppLanguage, request.AppName, request.AppPath,
					request.RequestBody).ConfigureAwait(continueOnCapturedContext: false);
			}).ConfigureAwait(continueOnCapturedContext: false);
		}
	}
}
