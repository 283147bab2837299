/*
 * Background job that every 30 seconds decides whether to enqueue a library-usage report for this
 * application. It is enabled only when assess or inventory is on and library usage reporting is
 * on. That flag is recomputed whenever one of those three keys changes. A report is sent when an
 * assembly was found after the last report, or when more than 30 minutes have passed. It must also
 * have at least one observation recorded since that time. Dispose removes the config subscription.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using LanlaTra.Platform;
using Telrario.TeamServer.Services;
using Telrario.TeamServer.Services.Commands;
using NLog;

namespace LanlaTra.ApplicationActivity
{
    public class SendLibraryUsageReportJob : IBackgroundJob, IDisposable
    {
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);
        public string Name { get; } = "SendLibraryUsageReportJob";

        private readonly TimeSpan _maxIntervalBetweenReports = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Starts at DateTime.MinValue, so the first run always counts as past the maximum interval
        /// and asks for observations from the earliest possible time.
        /// </summary>
        private DateTime _timeLastReportSent;

        private readonly IApplicationActivityTracker _activityTracker;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly IAgentLangUtil _agentLangUtil;
        private readonly ITeamServerService _teamServerClient;
        private readonly IConfiguration _config;

        private bool _enabled;

        public SendLibraryUsageReportJob(
            IApplicationActivityTracker activityTracker, 
            ISensorsEnvironment sensorsEnvironment, 
            IAgentLangUtil agentLangUtil,
            ITeamServerService teamServerClient,
            IConfiguration config)
        {
            _activityTracker = activityTracker;
            _sensorsEnvironment = sensorsEnvironment;
            _agentLangUtil = agentLangUtil;
            _teamServerClient = teamServerClient;
            _config = config;

            UpdateState();

            // Subscribed after the first UpdateState so the initial flag comes from current
            // config; Dispose must run to detach this handler.
            _config.ConfigChanged += OnConfigChanged;
        }

        private void UpdateState()
        {
            // Example: assess off, inventory on, reporting on gives true; reporting off gives
            // false whatever assess and inventory say.
            _enabled = (_config.GetBoolValue("assess.enable") || _config.GetBoolValue("inventory.enable")) && _config.GetBoolValue("agent.dotnet.library_usage.reporting.enable");
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Other keys are ignored, so unrelated config changes do not recompute the flag.
            if (e.ChangedContainsAny("assess.enable", "inventory.enable", "agent.dotnet.library_usage.reporting.enable"))
            {
                UpdateState();
            }
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (_enabled == false)
            {
                // if disabled dont execute this job
                return Task.CompletedTask;
            }

            var timeSinceLastReport = DateTime.Now - _timeLastReportSent;
            var timeLastAssemblyWasFound = _activityTracker.Assemblies.LastFoundAssemblyTime;

            // Example: last report at 10:00 and an assembly found at 10:05 means a new assembly
            // was found, even if only 5 minutes passed.
            var wasNewAssemblyFound = timeLastAssemblyWasFound > _timeLastReportSent;
            var wasMaxIntervalReached = timeSinceLastReport > _maxIntervalBetweenReports;

            // Observations are fetched on every enabled run, but a report goes out only if the
            // list is non-empty and one of the two triggers holds.
            var observations = _activityTracker.Assemblies.GetLibraryUsageObservations(_timeLastReportSent);

            var transformed = observations.Select(x => new SendObservedLibraryUsageReport.Observation(x.Id, x.Names)).ToList();

            if ((wasNewAssemblyFound || wasMaxIntervalReached) && 
                transformed.Count > 0)
            {
                Logging.GlobalLogger.Debug(() => $"ObservedLibraryUsageReport - newAssembly: {wasNewAssemblyFound}, maxInterval: {wasMaxIntervalReached}");

                var payload = new SendObservedLibraryUsageReport.Command(
                    serverName: _sensorsEnvironment.ServerInfo.ServerName,
                    serverPath: _sensorsEnvironment.ServerInfo.ServerPath,
                    serverType: _sensorsEnvironment.ServerInfo.ServerType,
                    language: _agentLangUtil.GetAgentLanguage(),
                    appName: _sensorsEnvironment.AppInfo.AppName,
                    appPath: _sensorsEnvironment.AppInfo.VirtualPath,
                    observations: transformed);

                Logging.GlobalLogger.Debug(() => $"Enqueuing ObservedLibraryUsageReport message for server: {payload.ServerPath}, app: {payload.AppPath}. Observations[{payload.Observations?.Sum(i => i.Names.Count) ?? 0}]");
                _teamServerClient.EnqueueCommand(payload);
                // Recorded after enqueueing, not after delivery, and with DateTime.Now, matching
                // the subtraction used to measure the interval.
                _timeLastReportSent = DateTime.Now;
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
