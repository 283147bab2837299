/*
 * Background job that reports newly discovered routes as an application inventory message, but
 * only while route coverage is on and assess is off. A config-change handler keeps that flag
 * current. Each run takes the routes not yet reported, flattens their observations into one entry
 * per URL and verb, and queues a single message with the application's paths, name and language.
 */
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Client;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using System.Collections.Generic;

namespace LanlaTra.ApplicationActivity
{
    public class SendApplicationInventoryJob : LanlaTra.BackgroundJobs.SimpleSensorBackgroundJob
    {
        private readonly RouteDiscoveryManager _routeDiscoveryManager;
        private readonly DalteNo.Configurations.IConfiguration _config;
        private readonly MessageQueue _messageQueue;
        private readonly SensorsInitState _sensorsInitState;
        private readonly IAgentLangUtil _agentLangUtil;
        /// <summary>
        /// Recomputed whenever either relevant config key changes, so it is written from the config
        /// event and read by Run.
        /// </summary>
        private bool _routeCoverageEnabled;

        public SendApplicationInventoryJob(RouteDiscoveryManager routeDiscoveryManager, IAgentLangUtil agentLangUtil, SensorsInitState sensorsInitState, IConfiguration config, MessageQueue messageQueue) : base(BackgroundJobs.SensorBackgroundJobType.SendApplicationInventory)
        {

            _routeDiscoveryManager = routeDiscoveryManager;
            _sensorsInitState = sensorsInitState;
            this._agentLangUtil = agentLangUtil;
            this._config = config;
            this._messageQueue = messageQueue;
            DelegateMethod = Run;
            // The subscription lives as long as the config object. The job follows changes without
            // being rebuilt.
            this._config.ConfigChanged += configChanged;
            // True only when assess.enable is false and agent.route_coverage.enable is true. For
            // example, both true gives false.
            _routeCoverageEnabled = !this._config.GetBoolValue("assess.enable") && this._config.GetBoolValue("agent.route_coverage.enable");
        }

        private void Run(int delayInSeconds)
        {
            if (!_routeCoverageEnabled) { return; }

            // Routes returned here are treated as reported even if nothing is sent below.
            List<RouteBasedCoverageDTM> routeDescriptions = _routeDiscoveryManager.GetUnreportedRoutes();

            if (routeDescriptions.Count == 0) { return; }

            var routes = new List<DiscoveredRouteDTO>();

            // Each observation becomes its own entry carrying the route's signature. For example,
            // two routes with 3 and 0 observations produce 3 entries.
            foreach (var routeDescription in routeDescriptions)
            {
                foreach (var routedBasedCoverageObservationDTM in routeDescription.Observations)
                {
                    routes.Add(
                        new DiscoveredRouteDTO()
                        {
                            Signature = routeDescription.Signature,
                            Url = routedBasedCoverageObservationDTM.Url,
                            Verb = routedBasedCoverageObservationDTM.Verb
                        });
                }
            }

            // Routes that had no observations can still leave the list empty. In that case no
            // message is sent.
            if (routes.Count == 0) { return; }


            var inventory = new ApplicationInventoryDTO
            {
                ServerPath = _sensorsInitState.Application.ServerPath,
                AppVirtualPath = _sensorsInitState.Application.VirtualPath,
                AppName = _sensorsInitState.Application.AppName,
                AppPhysicalPath = _sensorsInitState.Application.PhysicalPath,
                AppLanguage = _agentLangUtil.GetAgentLanguage(),
                Routes = routes
            };

            SensorMessage sensorMessage = new SensorMessage(ProfilerMessageType.Sensors_ApplicationInventory, inventory);

            _messageQueue.EnqueueMessage(sensorMessage);
        }

        private void configChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Other config changes leave the flag as it is, avoiding needless reads.
            if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
            {
                _routeCoverageEnabled = !_config.GetBoolValue("assess.enable") && _config.GetBoolValue("agent.route_coverage.enable");
            }
        }
    }
}
