/*
 * Tells the team server about the application's loaded libraries whenever a newer assembly has
 * been found since the last update was sent. The constructor reads the agent language once, lets a
 * positive config value replace the five-minute interval, and tracks the assess and inventory
 * enable keys through the config-change event. Process compares two times held by the assembly
 * tracker and builds an update stamped with the later of the newest assembly time and the newest
 * discovered route time. It copies the app-wide library tags onto each library, enqueues the
 * request, and then marks the update as sent on the tracker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.SCA;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Requests;

namespace LanlaTra.Product.Shared.Reporting
{
    public class SendApplicationUpdateJob : IBackgroundJob
    {
        private readonly IConfiguration _config;
        private readonly IAssemblyTracker _assemblyTracker;
        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITeamServerCommunication _teamServerCommunication;
        /// <summary>
        /// Read once at construction, so every request from this job carries the same language
        /// value.
        /// </summary>
        private readonly string _agentLanguage;

        private bool _enabled;
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(SendApplicationUpdateJob));

        public string Name => nameof(SendApplicationUpdateJob);

        public TimeSpan Interval { get; } = TimeSpan.FromMinutes(5);

        public SendApplicationUpdateJob(
            IConfiguration config,
            IAssemblyTracker assemblyTracker,
            IDiscoveredRouteRepository discoveredRouteRepository,
            ISensorsEnvironment sensorsEnvironment,
            ITeamServerCommunication teamServerCommunication,
            IAgentLangUtil agentLangUtil)
        {
            _config = config;
            _assemblyTracker = assemblyTracker;
            _discoveredRouteRepository = discoveredRouteRepository;
            _sensorsEnvironment = sensorsEnvironment;
            _teamServerCommunication = teamServerCommunication;
            _agentLanguage = agentLangUtil.GetAgentLanguage();

            // A positive value replaces the default, so 120000 gives two minutes; zero or less
            // leaves five minutes.
            var pollingInterval = _config.GetIntValue("agent.polling.app_update_ms");

            if (pollingInterval > 0)
            {
                Interval = TimeSpan.FromMilliseconds(pollingInterval);
            }

            UpdateState();

            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable", "inventory.enable"))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // Unlike the activity and heartbeat jobs, having only protect enabled does not turn
            // this job on.
            _enabled = _config.GetBoolValue("assess.enable") || _config.GetBoolValue("inventory.enable");
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // Both conditions must hold; when the tracker's newest assembly time is not later than
            // the time of the last sent update, nothing is built or queued.
            if (_enabled && _assemblyTracker.LastFoundAssemblyTime > _assemblyTracker.TimeLastAppUpdateSent)
            {
                Logger.Debug(() =>
                {
                    return $"AppUpdate - a new assembly was found";
                });

                var lastUpdateTime = GetLastUpdateTime();

                // new assembly was found, send message
                var appUpdate = GetAppUpdateDTM(lastUpdateTime);

                var appInfo = _sensorsEnvironment.AppInfo;

                var serverInfo = _sensorsEnvironment.ServerInfo;

                if (appUpdate.Libraries != null)
                {
                    // this is a little confusing.  The agent has a set of tags defined for the app as a whole.
                    //  The summing engine is going to need this per library, because
                    //  there is no guarantee that each library was loaded from the same physical directory.
                    if (!string.IsNullOrEmpty(appInfo.LibraryTags))
                    {
                        foreach (var library in appUpdate.Libraries)
                        {
                            // Assigning replaces any tags a library already had; when the app has
                            // no tags, the libraries stay as the tracker returned them.
                            library.Tags = appInfo.LibraryTags;
                        }
                    }
                }

                var request = new AppUpdateRequest(serverInfo, appInfo, appUpdate, _agentLanguage);
                Logger.Debug(() => $"Enqueuing AppUpdate message for server: {serverInfo.ServerPath}, app: {appInfo.PhysicalPath}. Libraries[{appUpdate?.Libraries?.Count}]");
                // The request is queued rather than awaited, so Process completes synchronously
                // and delivery errors do not surface here.
                _teamServerCommunication.EnqueueRequest(request);

                // Called only after the request is queued; if building or queuing throws, the
                // tracker is not marked and the exception leaves Process.
                _assemblyTracker.MarkAppUpdateSent();
            }

            return Task.CompletedTask;
        }

        private ApplicationUpdateDTM GetAppUpdateDTM(DateTime lastUpdateTime)
        {
            var returnVal = new ApplicationUpdateDTM();
            // The tracker's list is stored as returned, which is why Process checks Libraries for
            // null before tagging.
            List<LibraryDTM> libraries = _assemblyTracker.GetAppUpdateRecords();

            returnVal.Libraries = libraries;
            returnVal.Timestamp = DateTimeUtil.ConvertToEpochTime(lastUpdateTime);

            return returnVal;
        }

        private DateTime GetLastUpdateTime()
        {
            // Returns the later of the two times, so a route found at 10:05 and an assembly found
            // at 10:00 give 10:05. On a tie the assembly time is returned, which is the same
            // value.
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
