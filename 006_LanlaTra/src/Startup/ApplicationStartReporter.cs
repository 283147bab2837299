/*
 * Reports the application's startup to the team server and turns the reply into
 * AppCreationSettings. Send builds an AppCreateRequest from the environment's server and
 * application info and the configuration, then awaits the response. An archived application, a
 * non-success status or a response that cannot be processed all give null. Only a usable result is
 * pushed into the team-server value source and returned.
 */
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.ResponseProcessor;

namespace LanlaTra.Startup
{
	public class ApplicationStartReporter : IApplicationStartReporter
	{
		readonly ISensorsEnvironment _sensorsEnvironment;
		readonly ITeamServerCommunication _teamServerClient;
		readonly IAppCreateResponseProcessor _appCreateResponseProcessor;
		readonly ITeamServerValueSource _teamServerValueSource;
		readonly IConfiguration _configuration;

		public ApplicationStartReporter(
			ISensorsEnvironment sensorsEnvironment,
			ITeamServerCommunication teamServerClient,
			IAppCreateResponseProcessor appCreateResponseProcessor,
			ITeamServerValueSource teamServerValueSource,
			IConfiguration configuration)
		{
			_sensorsEnvironment = sensorsEnvironment;
			_teamServerClient = teamServerClient;
			_appCreateResponseProcessor = appCreateResponseProcessor;
			_teamServerValueSource = teamServerValueSource;
			_configuration = configuration;
		}

		public async Task<AppCreationSettings> Send()
		{
			var application = _sensorsEnvironment.AppInfo;
			Logging.GlobalLogger.Info(() => $"Reporting application '{application.AppName}' startup to Telrario.");
			var request = new AppCreateRequest(_sensorsEnvironment.ServerInfo, application, _configuration);
			var response = await _teamServerClient.SendRequest(request);

			// Checked before the general success test, so an archived application is logged at
			// Info level instead of being reported as a failure.
			if (response.Status == ResponseStatus.Archived)
			{
				Logging.GlobalLogger.Info(() => $"Application '{application.AppName}' archived in Telrario UI.");
				return null;
			}

			// Any other non-success status ends the report, and the status and response code are
			// logged for diagnosis.
			if (response.Status != ResponseStatus.Success)
			{
				Logging.GlobalLogger.Error($"Application startup report for '{application.AppName}' failed. Response: {response.Status} ({response.ResponseCode})");
				return null;
			}

			// A success status alone does not guarantee settings; the processor may still return
			// null, and that is logged as a separate error.
			var applicationMetadata = _appCreateResponseProcessor.Process(application, response);
			if (applicationMetadata == null)
			{
				Logging.GlobalLogger.Error($"Failed to get application configuration for application: '{application.AppName}' from Telrario. Response: {response.Status} ({response.ResponseCode})");
				return null;
			}

			// The settings are applied to the value source only after they are known to be
			// non-null, so a failed report leaves that source unchanged.
			_teamServerValueSource.UpdateAppCreationSettings(applicationMetadata);
			return applicationMetadata;
		}
	}
}
