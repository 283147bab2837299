/*
 * Background job that, every 30 seconds while enabled, collects library usage observations newer
 * than the last report from the assembly tracker and enqueues them as a report command to the team
 * server. A report goes out only when a new assembly was found since the last send or 30 minutes
 * have passed, and at least one observation exists. The enabled flag is computed from three config
 * keys at construction and again on matching change events; Dispose removes that event handler.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer.Services;
using static Telrario.TeamServer.Services.Commands.SendObservedLibraryUsageReport;
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Product.SCA
{
    public class SendLibraryUsageReportJob : IBackgroundJob, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SendLibraryUsageReportJob");

        /// <summary>
        /// Starts at DateTime.MinValue, so the first enabled run treats every tracked item as new
        /// and sends if any observation exists.
        /// </summary>
        private System.DateTime _timeLastReportSent;
        private readonly IAssemblyTracker _assemblyTracker;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly IAgentLangUtil _agentLangUtil;
        private readonly ITeamServerService _teamServerClient;
        private readonly IConfiguration _config;
        private bool _enabled;
        private readonly System.TimeSpan _maxIntervalBetweenReports = System.TimeSpan.FromMinutes(30);
        public System.TimeSpan Interval { get; } = System.TimeSpan.FromSeconds(30);
        public string Name { get; } = "SendLibraryUsageReportJob";

        public SendLibraryUsageReportJob(IAssemblyTracker assemblyTracker,
            ISensorsEnvironment sensorsEnvironment,
            IAgentLangUtil agentLangUtil,
            ITeamServerService teamServerClient,
            IConfiguration config)
        {
            _assemblyTracker = assemblyTracker;
            _sensorsEnvironment = sensorsEnvironment;
            _agentLangUtil = agentLangUtil;
            _teamServerClient = teamServerClient;
            _config = config;
            UpdateState();
            _config.ConfigChanged += OnConfigChanged;
        }

        private void UpdateState()
        {
            // Needs assess or inventory enabled plus the reporting key; for example assess on with
            // reporting off leaves the job disabled.
            _enabled = (_config.GetBoolValue("assess.enable") || _config.GetBoolValue("inventory.enable"))
                ? _config.GetBoolValue("agent.dotnet.library_usage.reporting.enable")
                : false;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable", "inventory.enable", "agent.dotnet.library_usage.reporting.enable"))
            {
                UpdateState();
            }
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (!_enabled)
            {
                // While disabled the job keeps running and skips; re-enabling via config sets the
                // flag and the next run reports.
                return Task.CompletedTask;
            }
            var timeSinceLastReport = System.DateTime.Now - _timeLastReportSent;
            var lastFoundAssemblyTime = _assemblyTracker.LastFoundAssemblyTime;

            // The tracker stamps this time when an item is inserted, so any assembly first seen
            // after the last send forces a report on this run.
            var wasNewAssemblyFound = lastFoundAssemblyTime > _timeLastReportSent;
            // With the last send at 10:00, a run at 10:31 qualifies with no new assembly, provided
            // some item had used classes merged after 10:00.
            var wasMaxIntervalReached = timeSinceLastReport > _maxIntervalBetweenReports;

            // Observations are gathered on every enabled run, but since the mark only moves on a
            // send, changes that were not sent stay newer than it and are included next time.
            var observations =
                _assemblyTracker.GetLibraryUsageObservations(_timeLastReportSent)
                .Select(x => new Observation(x.Id, x.Names))
                .ToList();

            if ((wasNewAssemblyFound || wasMaxIntervalReached) && observations.Count > 0)
            {
                var payload = new Command(
                    _sensorsEnvironment.ServerInfo.ServerName,
                    _sensorsEnvironment.ServerInfo.ServerPath,
                    _sensorsEnvironment.ServerInfo.ServerType,
                    _agentLangUtil.GetAgentLanguage(),
                    _sensorsEnvironment.AppInfo.AppName,
                    _sensorsEnvironment.AppInfo.VirtualPath,
                    observations);

                Logger.Debug(() => $"ObservedLibraryUsageReport - newAssembly: {wasNewAssemblyFound}, maxInterval: {wasMaxIntervalReached}");

                Logger.Debug(() => $"Enqueuing ObservedLibraryUsageReport message for server: {payload.ServerPath}, app: {payload.AppPath}. " +
                    $"Observations[{payload.Observations?.Sum(i => i.Names.Count)}]");

                _teamServerClient.EnqueueCommand(payload);
                // Advanced only after enqueuing, so both the new assembly check and the 30-minute
                // window measure from the last actual send.
                _timeLastReportSent = System.DateTime.Now;
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
