/*
 * Each run of this background job reports the application's collected inventory and protect
 * activity to the team server, then clears the tracker so the next report covers a fresh window.
 * The constructor sets the run interval and subscribes to configuration changes, which keep the
 * enabled flag current; Dispose removes that subscription. Process reads both activity snapshots
 * and skips the send when neither holds anything. Otherwise it resets the tracker and sends one
 * request. An AppArchived reply hands archiving to a thread-pool work item. Read and send failures
 * are logged rather than rethrown, so a failure costs only that interval's data.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.Processing;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Wrappers;
using LanlaTra.Model;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;

namespace LanlaTra.Product.Shared.Reporting
{
    public class SendApplicationActivityJob : IBackgroundJob
    {
        private readonly IConfiguration _config;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly ITeamServerCommunication _teamServerCommunication;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITeamServerValueSource _tsValueSource;
        private readonly IAppArchivedHandler _appArchivedHandler;
        private readonly IThreadPoolWrap _threadPool;
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(SendApplicationActivityJob));
        /// <summary>
        /// Written by UpdateState at construction and whenever one of the three enable keys
        /// changes; while it is false, Process returns at once.
        /// </summary>
        private bool _enabled;

        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);

        public string Name { get; } = nameof(SendApplicationActivityJob);

        public SendApplicationActivityJob(
            IConfiguration config,
            IApplicationActivityTracker applicationActivityTracker,
            ITeamServerCommunication teamServerCommunication,
            ISensorsEnvironment sensorsEnvironment,
            ITeamServerValueSource tsValueSource,
            IAppArchivedHandler appArchivedHandler,
            IThreadPoolWrap threadPool)
        {
            _config = config;
            _applicationActivityTracker = applicationActivityTracker;
            _teamServerCommunication = teamServerCommunication;
            _sensorsEnvironment = sensorsEnvironment;
            _tsValueSource = tsValueSource;
            _appArchivedHandler = appArchivedHandler;
            _threadPool = threadPool;

            // A positive value overrides the 30-second default, so 60000 gives a 60-second
            // interval; zero or a negative value keeps 30 seconds. The get-only Interval can be
            // assigned only here in the constructor.
            var pollingInterval = _config.GetIntValue("agent.polling.app_activity_ms");

            if (pollingInterval > 0)
            {
                Interval = TimeSpan.FromMilliseconds(pollingInterval);
            }

            // The flag is set before subscribing, so the job starts from the current configuration
            // rather than from the default false.
            UpdateState();

            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable",
                                     "protect.enable",
                                     "inventory.enable"))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // The job runs when at least one of assess, protect or inventory is enabled; with all
            // three off it does nothing.
            _enabled = _config.GetBoolValue("assess.enable") || _config.GetBoolValue("protect.enable") || _config.GetBoolValue("inventory.enable");
        }

        public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (!_enabled)
            {
                return;
            }
            InventoryActivity inventoryActivity;
            ProtectActivity protectActivity;

            try
            {
                inventoryActivity = _applicationActivityTracker.ActivityPeriod_GetInventory();
                protectActivity = _applicationActivityTracker.ActivityPeriod_GetProtect();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not get activity data.  Activity data will be reset.");
                // A failed read discards what was collected so far, so the next interval starts
                // empty instead of retrying the same data.
                _applicationActivityTracker.ActivityPeriod_Reset();
                return;
            }

            //reset the counters before sending latest - this way we can accurately track
            //a window between activity sends
            if (!HasAnyActivity(inventoryActivity) && !HasAnyActivity(protectActivity))
            {
                // With nothing to report, the tracker is left untouched and no empty request is
                // sent.
                return;
            }

            // The reset comes before the send, so activity from a failed send is lost rather than
            // reported twice.
            _applicationActivityTracker.ActivityPeriod_Reset();

            try
            {
                var appActivityJson = new AppActivityRequestJson() { Protect = protectActivity, Inventory = inventoryActivity, };

                try
                {
                    Logger.Trace(() => $"Sending activity data: {JsonUtil.SerializeObjectSafelyForLogging(appActivityJson)}");

                    // The send is awaited with the job's cancellation token; a cancellation or
                    // transport error goes to the catch below and is only logged.
                    var response = await _teamServerCommunication.SendRequest(new AppActivityRequest(_sensorsEnvironment.ServerInfo, _sensorsEnvironment.AppInfo, appActivityJson, _tsValueSource), cancellationToken);

                    // The property pattern is false for a null response, so a missing reply is
                    // ignored.
                    if (response is { Status: ResponseStatus.AppArchived })
                    {
                        // Archiving runs on a pool thread and is not awaited, so Process finishes
                        // without waiting for it.
                        _threadPool.QueueUserWorkItem(ArchiveApplication);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error sending AppActivity (for ProtectActivity) to Telrario");
                    Logger.Error($"Server:{_sensorsEnvironment.ServerInfo.ServerPath} and app:{_sensorsEnvironment.AppInfo.PhysicalPath}.");
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown outside the inner try, such as building the request
                // object or the inner catch's own logging failing, for example when ServerInfo or
                // AppInfo is null.
                Logger.Warn(ex, "Could not send activity data.  Activity for this interval will be discarded.");
            }
        }

        /// <summary>
        /// Inventory counts as active when any of its collections is non-empty or RequestCount is
        /// positive. A null collection gives a null count, and the lifted comparison with 0 is
        /// false, so a snapshot with all collections null and zero requests is inactive.
        /// </summary>
        private static bool HasAnyActivity(InventoryActivity inventoryActivity)
        {
            if (inventoryActivity == null)
            {
                return false;
            }

            if(inventoryActivity.Browsers?.Count > 0 ||
               inventoryActivity.Libraries?.Count > 0 ||
               inventoryActivity.RequestCount > 0 ||
               inventoryActivity.Technologies?.Count > 0 ||
               inventoryActivity.ArchitectureComponents?.Count > 0 ||
               inventoryActivity.Urls?.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only one collection of a ProtectActivity is checked. A null snapshot returns false, and
        /// a null collection gives a null count, for which the comparison with 0 is false.
        /// </summary>
        private bool HasAnyActivity(ProtectActivity protectActivity)
        {
            if (protectActivity == null)
            {
                return false;
            }

            int? attackerCount = protectActivity.Attackers?.Count;

            return attackerCount > 0;
        }

        public void Dispose()
        {
            // Unsubscribing stops config changes from reaching a disposed job.
            _config.ConfigChanged -= OnConfigChanged;
        }

        private void ArchiveApplication()
        {
            _appArchivedHandler.ArchiveApplication();
        }
    }
}
