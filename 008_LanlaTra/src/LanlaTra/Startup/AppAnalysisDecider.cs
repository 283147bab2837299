using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;

using ILogger = NLog.ILogger;
namespace LanlaTra.Startup;

/// <summary>
/// Tells the agents whether the application should be analyzed
/// </summary>
public class AppAnalysisDecider : IAppAnalysisDecider
{
    private readonly INameFilteringUtil _applicationNameFiltering;
    private readonly SensorsApplicationInfo _application;

    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AppAnalysisDecider));

    public AppAnalysisDecider(IConfiguration config,
        ISensorsEnvironment sensorsEnvironment)
    {
        _application = sensorsEnvironment.AppInfo;

        // The filter is built once, from the denylist and allowlist configuration keys.
        _applicationNameFiltering = new NameFilteringUtil(
            config: config,
            denylistConfigKey: "agent.dotnet.application_denylist",
            allowlistConfigKey: "agent.dotnet.application_allowlist");
    }

    /// <summary>
    /// Decides whether the application should be analyzed
    /// </summary>
    public ApplicationStatus ShouldApplicationBeAnalyzed()
    {
        var validator = new RequestApplicationInfoValidator();
        // Metadata is validated first. Invalid application info returns MetadataError even when
        // the name would also be filtered out.
        var valid = validator.ValidateAndLog(_application);

        if (!valid)
        {
            return ApplicationStatus.MetadataError;
        }

        // We cannot use 'switch' expression here since it returns 'ApplicationStatus.ShouldBeAnalyzed' for unexpected values as well
        if (_applicationNameFiltering.CheckName(_application.AppName) != NameFilteringAction.None)
        {
            // Any filtering result other than None, whatever its kind, archives the application.
            Logger.Info(() => $"Application {_application.AppName} will not be analyzed because of allowlisting/denylisting.");
            return ApplicationStatus.Archived;
        }
        else
        {
            return ApplicationStatus.ShouldBeAnalyzed;
        }
    }
}
