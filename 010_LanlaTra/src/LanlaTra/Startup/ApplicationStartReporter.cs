/*
 * Reports application startup to the server with an AppCreate request built from server info, app
 * info and configuration, then turns the response into creation settings. A null result covers
 * three outcomes: the app is archived, the request failed, or the response could not be processed.
 * Only successful settings are pushed into the team server value source, so that source is updated
 * only after a good response.
 */
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.ResponseProcessor;
using NLog;

namespace LanlaTra.Startup
{
    public class ApplicationStartReporter : IApplicationStartReporter
    {
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITeamServerCommunication _teamServerClient;
        private readonly IAppCreateResponseProcessor _appCreateResponseProcessor;
        private readonly ITeamServerValueSource _teamServerValueSource;
        private readonly IConfiguration _configuration;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ApplicationStartReporter));

        public ApplicationStartReporter(ISensorsEnvironment sensorsEnvironment, ITeamServerCommunication teamServerClient,
            IAppCreateResponseProcessor appCreateResponseProcessor, ITeamServerValueSource teamServerValueSource, IConfiguration configuration)
        {
            _sensorsEnvironment = sensorsEnvironment;
            _teamServerClient = teamServerClient;
            _appCreateResponseProcessor = appCreateResponseProcessor;
            _teamServerValueSource = teamServerValueSource;
            _configuration = configuration;
        }

        /// <summary>
        /// Sends "App Create" request to Telrario. This loads default agent policy from Telrario and is required for instrumentation.
        /// </summary>
        public async Task<AppCreationSettings> Send()
        {
            var application = _sensorsEnvironment.AppInfo;
            Logger.Info(() => $"Reporting application '{application.AppName}' startup to Telrario.");

            var request = new AppCreateRequest(_sensorsEnvironment.ServerInfo, application, _configuration);
            TeamServerResponse response = await _teamServerClient.SendRequest(request);

            // The property pattern is false for a null response, so archived can be checked first
            // without a null test. It is logged at Info level and returns before the general
            // failure branch would log it as an error.
            if (response is {Status: ResponseStatus.AppArchived})
            {
                Logger.Info(() => $"Application '{application.AppName}' archived in Telrario UI.");
                return null;
            }

            if (response is null || response.Status != ResponseStatus.Success)
            {
                Logger.Error($"Application startup report for '{application.AppName}' failed. Response: {response?.Status} ({response?.ResponseCode})");
                return null;
            }

            // A Success status alone is not enough: the processor may still return null, which is
            // handled as a failure.
            AppCreationSettings settings = _appCreateResponseProcessor.Process(application, response);
            if (settings is null)
            {
                Logger.Error($"Failed to get application configuration for application: '{application.AppName}' from Telrario.");
                return null;
            }
            // This runs only after the null check, so the value source is not updated when
            // processing fails.
            _teamServerValueSource.UpdateAppCreationSettings(settings);

            return settings;
        }
    }
}
