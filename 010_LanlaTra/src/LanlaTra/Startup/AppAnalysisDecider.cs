/*
 * Decides whether the running application should be analyzed. Its metadata is validated first,
 * then its name is checked against the denylist and allowlist configuration keys, giving one of
 * three statuses.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using NLog;

namespace LanlaTra.Startup
{
    public class AppAnalysisDecider : IAppAnalysisDecider
    {
        private readonly INameFilteringUtil _applicationNameFiltering;
        private readonly SensorsApplicationInfo _application;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AppAnalysisDecider));

        public AppAnalysisDecider(IConfiguration config, ISensorsEnvironment sensorsEnvironment)
        {
            // App info is read once here, so every later check uses the same AppInfo object
            // obtained at construction.
            _application = sensorsEnvironment.AppInfo;

            _applicationNameFiltering = new NameFilteringUtil(config,
                "agent.dotnet.application_denylist",
                "agent.dotnet.application_allowlist");
        }

        public ApplicationStatus ShouldApplicationBeAnalyzed()
        {
            // Validation runs before name filtering, so invalid metadata returns MetadataError
            // even when the name would also have been filtered out.
            if (!new RequestApplicationInfoValidator().ValidateAndLog(_application))
            {
                return ApplicationStatus.MetadataError;
            }
	
            // Any result other than Passed excludes the app and reports it as Archived.
            if (_applicationNameFiltering.CheckName(_application.AppName) != NameFilteringResult.Passed)
            {
                Logger.Info(() => $"Application {_application.AppName} will not be analyzed because of allowlisting/denylisting.");
                return ApplicationStatus.Archived;
            }

            return ApplicationStatus.ShouldBeAnalyzed;
        }
    }
}
