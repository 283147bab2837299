/*
 * A background job that sends an application update containing libraries and, when route coverage
 * is enabled, unreported routes. Every 30 s of accumulated elapsed time it compares the tracker's
 * last-found and last-sent assembly times. It sends when a newer assembly was found or, once any
 * assembly has ever been found, when more than 30 minutes have passed since the last send. After
 * queueing the update it calls MarkAppUpdateSent on the tracker.
 */
using LanlaTra;
using System;
using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Client;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;

namespace LanlaTra.Sensors.ApplicationActivity
{
    public class SendApplicationUpdateJob : SensorBackgroundJob
    {
        private readonly ApplicationActivityTracker _activityTracker;
        private readonly RouteDiscoveryManager _routeDiscoveryManager;
        private readonly SensorsInitState _sensorsInitState;
        private readonly IConfig _config;
        private readonly int _appUpdateTimeoutMs = (int)TimeSpan.FromSeconds(30).TotalMilliseconds;
        /// <summary>
        /// Upper bound between updates. Once it is exceeded, an update is sent even with no new
        /// assemblies.
        /// </summary>
        private readonly TimeSpan _maxIntervalBetweenAppUpdates = TimeSpan.FromMinutes(30);

        private int _elapsedSinceLastMessage;
        
        public SendApplicationUpdateJob(ApplicationActivityTracker activityTracker,
            RouteDiscoveryManager routeDiscoveryManager,
            SensorsInitState sensorsInitState, IConfig config) : base(SensorBackgroundJobType.SendApplicationUpdate)
        {
            _activityTracker = activityTracker;
            _routeDiscoveryManager = routeDiscoveryManager;
            _sensorsInitState = sensorsInitState;
            _config = config;
            DelegateMethod = SendApplicationUpdateWithLibraries;
        }
        
        private void SendApplicationUpdateWithLibraries(int elapsedMs)
        {
            _elapsedSinceLastMessage += elapsedMs;
            if (_elapsedSinceLastMessage < _appUpdateTimeoutMs)
            {
                return;
            }
            var lastSentAssemblies = _activityTracker.Assemblies.TimeLastAppUpdateSent;
            // Uses local time, so this comparison relies on the tracker's times also being local.
            var timeSinceLastSentAssemblies = DateTime.Now - lastSentAssemblies;
            var lastFoundAssemblies = _activityTracker.Assemblies.LastFoundAssemblyTime;

            // DateTime.MinValue means no assembly has been found, and both triggers require that
            // one has.
            var newAssemblyFound = lastFoundAssemblies > DateTime.MinValue && lastFoundAssemblies > lastSentAssemblies;
            // For example, if the last send was 31 minutes ago and any assembly was ever found, an
            // update goes out even though nothing is new.
            var maxIntervalReached = lastFoundAssemblies > DateTime.MinValue && timeSinceLastSentAssemblies > _maxIntervalBetweenAppUpdates;

            if (newAssemblyFound || maxIntervalReached)
            {
                Logging.Log(LoggingLevel.DEBUG, () => $"AppUpdate - newAssembly: {newAssemblyFound}, maxInterval: {maxIntervalReached}");
                var dto = new ApplicationUpdateDTO
                {
                    AppPath = _sensorsInitState.Application.PhysicalPath,
                    ServerPath = _sensorsInitState.Application.ServerPath,
                    AppUpdate = GetAppUpdateDTM()
                };
                SensorMessage sensorMessage = new SensorMessage(ProfilerMessageType.SendApplicationUpdate, dto);
                Logging.Log(LoggingLevel.DEBUG,
                    () => $"Enqueuing AppUpdate message for server: {dto.ServerPath}, app: {dto.AppPath}. Libraries[{dto.AppUpdate?.Libraries?.Count ?? 0}]");
                MessageQueue.EnqueueMessage(sensorMessage);
                _activityTracker.Assemblies.MarkAppUpdateSent();
            }
            // The counter resets every 30 s whether or not anything was sent, so the times are
            // checked once per interval.
            _elapsedSinceLastMessage = 0;
        }

        private ApplicationUpdateDTM GetAppUpdateDTM()
        {
            var appUpdate = new ApplicationUpdateDTM();

            if (RouteCoverageUtils.IsEnabled(_config))
            {
                var routes = _routeDiscoveryManager.GetUnreportedRoutes();
                // Routes are assigned only when the manager returns a list. Otherwise the DTM
                // keeps whatever it had by default.
                if (routes != null)
                {
                    appUpdate.Routes = routes;
                }
            }

            List<LibraryDTM> libraryList = _activityTracker.Assemblies.GetAppUpdateRecords();

            appUpdate.Libraries = libraryList;

            DateTime newestAssemblyTime;
            // The timestamp is the later of the last route discovery and the last assembly found.
            if (_routeDiscoveryManager.LastDiscoveredRouteTime > _activityTracker.Assemblies.LastFoundAssemblyTime)
            {
                newestAssemblyTime = _routeDiscoveryManager.LastDiscoveredRouteTime;
            }
            else
            {
                newestAssemblyTime = _activityTracker.Assemblies.LastFoundAssemblyTime;
            }
            appUpdate.Timestamp = newestAssemblyTime.ConvertToEpochTime();

            ulong currentLinesOfCode = 0;
            // Coverage is the sum of each library's TotalLinesOfCode. Libraries with 100 and 250
            // lines give 350.
            foreach (var libraryInfo in appUpdate.Libraries)
            {
                currentLinesOfCode += libraryInfo.TotalLinesOfCode;
            }
            appUpdate.Coverage = currentLinesOfCode;

            // View statistics are always sent as zeros.
            appUpdate.Views = new ViewDTM
            {
                Accessible = 0,
                Count = 0,
                LineCount = 0
            };

            return appUpdate;
        }
    }
}
