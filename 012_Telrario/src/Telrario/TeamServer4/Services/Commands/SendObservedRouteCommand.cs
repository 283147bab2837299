/*
 * Defines the MediatR command and handler that report an observed route. The command copies
 * identifying fields from the DTO and wraps it as the ObservedRoute body. The handler passes these
 * to the client's RouteObserved call and lets the base HandleCommand turn the HTTP response into a
 * result.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.SensorsMessages;
using Telrario.TeamServer4.Clients.TeamServer;
using Telrario.TeamServer4.Clients.TeamServer.Models;
using MediatR;

namespace Telrario.TeamServer4.Services.Commands
{
	public class SendObservedRouteCommand : TeamServerCommand<ObservedRoute>
	{
		public SendObservedRouteCommand(ITeamServerClient client, ObservedRouteDTO observedRoute)
			: base(client)
		{
			AppName = observedRoute.AppName;
			ServerHostName = observedRoute.ServerHostName;
			ServerPath = observedRoute.ServerPath;
			ServerType = observedRoute.ServerType;
			AppLanguage = observedRoute.AppLanguage;
			// Unlike the inventory command, AppPath comes straight from the DTO's AppPath.
			AppPath = observedRoute.AppPath;
			RequestBody = new ObservedRoute(observedRoute);
		}
	}

	public class SendObservedRouteHandler : TeamServerCommandHandler, IRequestHandler<SendObservedRouteCommand, ITeamServerCommandResult>
	{

		public async Task<ITeamServerCommandResult> Handle(SendObservedRouteCommand request, CancellationToken cancellationToken)
		{
			return await base.HandleCommand(async () =>
			{
				// The argument order matches the inventory call: host, path, type, language, name,
				// app path, body.
				return await request.Client.RouteObserved(
						request.ServerHostName, request.ServerPath, request.ServerType, request.AppLanguage, request.AppName, request.AppPath, request.RequestBody)
					.ConfigureAwait(continueOnCapturedContext: false);
			}).ConfigureAwait(continueOnCapturedContext: false);
		}
	}
}
