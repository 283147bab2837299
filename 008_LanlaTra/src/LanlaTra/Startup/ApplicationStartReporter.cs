/*
 * Reports the current application's startup to TeamServer with an app-create request and turns a
 * successful response into AppCreationSettings. Those settings are pushed into the TeamServer
 * value source so configuration reflects them. An archived app, a null or unsuccessful response,
 * or a processor that yields nothing each log a message and return null without touching the value
 * source, so callers must treat null as "no settings".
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

using ILogger = NLog.ILogger;
namespace LanlaTra.Startup;

/// <summary>
/// Reports application start to TeamServer and updates <see cref="AppCreationSettings"/> in the configuration
/// </summary>
public class ApplicationStartReporter : IApplicationStartReporter
{
    private readonly ISensorsEnvironment _sensorsEnvironment;

    private readonly ITeamServerCommunication _teamServerClient;
    private readonly IAppCreateResponseProcessor _appCreateResponseProcessor;
    private readonly ITeamServerValueSource _teamServerValueSource;
    private readonly IConfiguration _configuration;
    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ApplicationStartReporter));

    public ApplicationStartReporter(ISensorsEnvironment sensorsEnvironment, ITeamServerCommunication teamServerClient,
        IAppCreateResponseProcessor appCreateResponseProcessor, ITeamServerValueSource teamServerValueSource,
        IConfiguration configuration)
    {
        _sensorsEnvironment = sensorsEnvironment;
        _teamServerClient = teamServerClient;
        _appCreateResponseProcessor = appCreateResponseProcessor;
        _teamServerValueSource = teamServerValueSource;
        _configuration = configuration;
    }

    /// <summary>
    /// The checks run in a fixed order: archived, then success, then processing. Only a response
    /// that passes all three updates configuration.
    /// </summary>
    public async Task<AppCreationSettings> Send()
    {
        var application = _sensorsEnvironment.AppInfo;
        Logger.Info(() => $"Reporting application '{application.AppName}' startup to Telrario.");

        // The request carries the server info, the application info and the current configuration
        // together.
        var request = new AppCreateRequest(_sensorsEnvironment.ServerInfo, application, _configuration);
        var response = await _teamServerClient.SendRequest(request);

        // Archived is checked before the generic success test so it is logged at Info rather than
        // as an error. A null response makes this comparison false and falls through to the next
        // check.
        if (response?.Status == ResponseStatus.AppArchived)
        {
            Logger.Info(() => $"Application '{application.AppName}' archived in Telrario UI.");
            return null;
        }

        // The pattern matches only a non-null response whose status is Success. For a null
        // response, the log shows empty status and code.
        if (!(response is { Status: ResponseStatus.Success }))
        {
            Logger.Error($@"Application startup report for '{application.AppName}' failed. Response: {response?.Status} ({response?.ResponseCode})");
            return null;
        }

        // The processor is consulted only once the response is known to be successful.
        var appCreationSettings = _appCreateResponseProcessor.Process(application, response);

        if (appCreationSettings == null)
        {
            Logger.Error($"Failed to get application configuration for application: '{application.AppName}' from Telrario.");
            return null;
        }

        // This is the core functionality of the class: Update configuration by given TeamServerResponse
        _teamServerValueSource.UpdateAppCreationSettings(appCreationSettings);

        return appCreationSettings;
    }
}
