/*
 * Runs as a background job that, while assess or inventory is enabled, sends the server an update
 * listing the app's libraries once a new assembly has been found since the last update was sent.
 * Each run waits until at least a minute has passed since _startTime and compares the tracker's
 * last-found assembly time with its last-sent time. It then builds the update, stamped with the
 * later of the last route and assembly times, and copies the app's library tags onto each library.
 * After the send succeeds, it records the send time in the tracker. Config changes to the two
 * switches refresh the enabled flag until Dispose unsubscribes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.SCA;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;
using NLog;

namespace LanlaTra.Product.Shared.Reporting
{
    public class SendApplicationUpdateJob : IBackgroundJob
    {
        public TimeSpan Interval { get; }
        public string Name => "SendApplicationUpdateJob";

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SendApplicationUpdateJob));

        private readonly IConfiguration _config;
        private readonly IAssemblyTracker _assemblyTracker;
        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITeamServerCommunication _teamServerCommunication;
        private readonly string _agentLanguage;
        private readonly IClockWrap _clockWrap;
        private bool _enabled;

        /// <summary>
        /// A variable to represent the start time of the agent. Used to create a startup delay
        /// </summary>
        private DateTimeOffset _startTime;

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable", "inventory.enable"))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            _enabled = _config.GetBoolValue("assess.enable") || _config.GetBoolValue("inventory.enable");
        }

        public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (_enabled)
            {
                // This introduces a minimum one-minute delay for library updates
                var processingTime = _clockWrap.Now() - _startTime;
                // The loop body always returns, so this acts as a single check: at 45 seconds
                // elapsed the run exits, and the next interval tries again.
                while (processingTime.TotalSeconds < 60)
                {
                    Logger.Debug("Delaying app update sent on startup.");
                    return;
                }

                var lastUpdateTime = GetLastUpdateTime();
                // Equal times count as already sent, so an update goes out only for an assembly
                // found strictly after the last send.
                if (_assemblyTracker.LastFoundAssemblyTime <= _assemblyTracker.TimeLastAppUpdateSent)
                {
                    return;
                }

                Logger.Debug(() => "AppUpdate - a new assembly was found");
                var appUpdate = GetAppUpdateDTM(lastUpdateTime);
                var serverInfo = _sensorsEnvironment.ServerInfo;
                var appInfo = _sensorsEnvironment.AppInfo;
                // Taken before the await, so network delay does not push the recorded send time
                // later.
                var newAppUpdateTime = _clockWrap.Now().DateTime;
                var appUpdateMessage = new AppUpdateRequest(serverInfo, appInfo, appUpdate, _agentLanguage);

                // Copy any tags to libraries
                if (appUpdate.Libraries != null && !string.IsNullOrEmpty(appInfo.LibraryTags))
                {
                    foreach (var library in appUpdate.Libraries)
                    {
                        // Every library gets the same tag string, overwriting any tags it already
                        // had.
                        library.Tags = appInfo.LibraryTags;
                    }
                    
                }

                Logger.Debug(()=> $"Sending AppUpdate message for server: {serverInfo.ServerPath}, app: {appInfo.PhysicalPath}. Libraries[{appUpdate?.Libraries?.Count ?? 0}]");
                await _teamServerCommunication.SendRequest(appUpdateMessage);
                // If SendRequest throws, this line is skipped, so the next run still sees the
                // assembly as unsent and tries again.
                _assemblyTracker.MarkAppUpdateSent(newAppUpdateTime);
            }
        }

        private ApplicationUpdateDTM GetAppUpdateDTM(DateTime lastUpdateTime)
        {
            var request = new ApplicationUpdateDTM();
            var assemblies = _assemblyTracker.GetAppUpdateRecords();
            request.Libraries = assemblies;
            request.Timestamp = DateTimeUtil.ConvertToEpochTime(lastUpdateTime);
            return request;
        }

        private DateTime GetLastUpdateTime()
        {
            // Returns the later of the two times; on a tie the assembly time is returned, which is
            // the same value.
            return _discoveredRouteRepository.LastDiscoveredRouteTime > _assemblyTracker.LastFoundAssemblyTime
                ? _discoveredRouteRepository.LastDiscoveredRouteTime
                : _assemblyTracker.LastFoundAssemblyTime;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
