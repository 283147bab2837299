/*
 * Runs as a background job that, while assess, protect or inventory is enabled, takes the activity
 * the tracker gathered since the last run and posts it to the server. The constructor reads the
 * polling interval and the enabled state, and keeps the state current through the config-change
 * event until Dispose unsubscribes. Each Process call reads both activity kinds and skips the run
 * when neither has content. Otherwise it resets the tracker before sending, and hands archiving to
 * the thread pool when the server reports the app as archived.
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
using NLog;

namespace LanlaTra.Product.Shared.Reporting
{
    public class SendApplicationActivityJob : IBackgroundJob
    {
        /// <summary>
        /// Default period; the constructor replaces it only when the configured millisecond value
        /// is positive.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);
        public string Name { get; } = "SendApplicationActivityJob";

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SendApplicationActivityJob));

        private readonly IConfiguration _config;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly ITeamServerCommunication _teamServerCommunication;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITeamServerValueSource _tsValueSource;
        private readonly IAppArchivedHandler _appArchivedHandler;
        private readonly IThreadPoolWrap _threadPool;
        /// <summary>
        /// Written by UpdateState from the constructor and the config-change callback, and read at
        /// the start of every Process run.
        /// </summary>
        private bool _enabled;

        public SendApplicationActivityJob(IConfiguration config, IApplicationActivityTracker applicationActivityTracker,
                                          ITeamServerCommunication teamServerCommunication, ISensorsEnvironment sensorsEnvironment,
                                          ITeamServerValueSource tsValueSource, IAppArchivedHandler appArchivedHandler,
                                          IThreadPoolWrap threadPool)
        {
            _config = config;
            _applicationActivityTracker = applicationActivityTracker;
            _teamServerCommunication = teamServerCommunication;
            _sensorsEnvironment = sensorsEnvironment;
            _tsValueSource = tsValueSource;
            _appArchivedHandler = appArchivedHandler;
            _threadPool = threadPool;

            // The setting is in milliseconds: 60000 gives a 60-second interval, while 0 or a
            // negative value leaves the 30-second default.
            var intervalMs = _config.GetIntValue("agent.polling.app_activity_ms");
            if (intervalMs > 0)
            {
                Interval = TimeSpan.FromMilliseconds(intervalMs);
            }

            // The flag is set before subscribing so the first run already reflects current config;
            // later changes arrive through OnConfigChanged.
            UpdateState();
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only these three feature switches feed _enabled, so other config changes are ignored
            // here.
            if (e.ChangedContainsAny("assess.enable", "protect.enable", "inventory.enable"))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            _enabled = _config.GetBoolValue("assess.enable") ||
                        _config.GetBoolValue("protect.enable") ||
                        _config.GetBoolValue("inventory.enable");
        }

        public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (_enabled)
            {
                ProtectActivity protectActivity;
                InventoryActivity inventoryActivity;
                try
                {
                    inventoryActivity = _applicationActivityTracker.ActivityPeriod_GetInventory();
                    protectActivity = _applicationActivityTracker.ActivityPeriod_GetProtect();
                }
                catch (Exception e)
                {
                    const string msg = "Could not get activity data.  Activity data will be reset.";
                    Logger.Warn(e, msg);
                    // Clearing the period after a failed read means the next run works only with
                    // activity gathered after this point.
                    _applicationActivityTracker.ActivityPeriod_Reset();
                    return;
                }

                // When both kinds are empty or null, nothing is sent and the tracker is not reset,
                // so activity keeps accumulating for a later run.
                if (!HasAnyActivity(inventoryActivity) && !HasAnyActivity(protectActivity))
                {
                    return;
                }

                // The reset comes before the send, so a failed send loses this period's data
                // rather than resending it next time, as the outer warning states.
                _applicationActivityTracker.ActivityPeriod_Reset();

                try
                {
                    var appActivityJson = new AppActivityRequestJson { Protect = protectActivity, Inventory = inventoryActivity };

                    try
                    {
                        // The lambda defers serialization, so the payload is built only when trace
                        // logging is on.
                        Logger.Trace(() => "Sending activity data: " + JsonUtil.SerializeObjectSafelyForLogging(appActivityJson));

                        var request = new AppActivityRequest(_sensorsEnvironment.ServerInfo,
                            _sensorsEnvironment.AppInfo, appActivityJson, _tsValueSource);
                        var response = await _teamServerCommunication.SendRequest(request, cancellationToken);

                        // A null response is treated like any status other than archived.
                        if (response?.Status == ResponseStatus.AppArchived)
                        {
                            // Archiving is queued rather than awaited, so this job returns without
                            // waiting for it.
                            _threadPool.QueueUserWorkItem(() => _appArchivedHandler.ArchiveApplication());
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Error sending AppActivity (for ProtectActivity) to Telrario");
                        Logger.Error($"Server:{_sensorsEnvironment.ServerInfo.ServerPath} " +
                            $"and app:{_sensorsEnvironment.AppInfo.PhysicalPath}.");
                    }
                }
                catch (Exception e)
                {
                    const string msg = "Could not send activity data.  Activity for this interval will be discarded.";
                    Logger.Warn(e, msg);
                }
            }
        }

        private static bool HasAnyActivity(InventoryActivity inventoryActivity)
        {
            if (inventoryActivity == null)
            {
                return false;
            }

            // Null collections count as zero; any one non-empty collection or a positive request
            // count is enough.
            if ((inventoryActivity.Browsers?.Count ?? 0) > 0 ||
                inventoryActivity.RequestCount > 0 ||
                (inventoryActivity.Technologies?.Count ?? 0) > 0 ||
                (inventoryActivity.ArchitectureComponents?.Count ?? 0) > 0 ||
                (inventoryActivity.Urls?.Count ?? 0) > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Protect activity counts only when at least one attacker is recorded.
        /// </summary>
        private bool HasAnyActivity(ProtectActivity protectActivity) => protectActivity != null && (protectActivity.Attackers?.Count ?? 0) > 0;

        public void Dispose()
        {
            // Unsubscribing stops config changes from reaching this instance after disposal.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
