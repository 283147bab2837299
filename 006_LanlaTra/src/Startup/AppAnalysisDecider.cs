/*
 * Decides whether the current application should be analyzed, using the application info and a
 * name filter captured at construction. Info that fails validation gives APP_INVALID. A name the
 * filter does not report as allowed gives APP_DENIED. Anything else gives APP_ALLOWED.
 */
using DalteNo.Configurations;
using DalteNo.Logs.Logging;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Platform;
using Telrario.TeamServer;

namespace LanlaTra.Startup
{
    public class AppAnalysisDecider : IAppAnalysisDecider
    {
        private readonly INameFilteringUtil _applicationNameFiltering;
        private readonly SensorsApplicationInfo _application;

        public AppAnalysisDecider(IConfiguration config, ISensorsEnvironment sensorsEnvironment)
        {
            _application = sensorsEnvironment.AppInfo;
            // The filter is built from the denylist and allowlist configuration keys.
            _applicationNameFiltering = new NameFilteringUtil(config, "agent.dotnet.application_denylist", "agent.dotnet.application_allowlist");
        }

        public ApplicationStatus ShouldApplicationBeAnalyzed()
        {
            if (!new RequestApplicationInfoValidator().ValidateAndLog(_application))
            {
                return ApplicationStatus.APP_INVALID;
            }

            // Any result other than name_allowed counts as denied. Validation runs first, so
            // invalid info never reaches the filter.
            if (_applicationNameFiltering.CheckName(_application.AppName) != NameFilteringResult.name_allowed)
            {
                Logging.GlobalLogger.Info(() => $"Application {_application.AppName} will not be analyzed because of allowlisting/denylisting.");
                return ApplicationStatus.APP_DENIED;
            }

            return ApplicationStatus.APP_ALLOWED;
        }
    }
}
