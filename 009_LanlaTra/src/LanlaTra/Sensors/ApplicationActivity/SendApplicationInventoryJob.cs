/*
 * Runs as a background job that, while route coverage is enabled, collects the routes the
 * discovery manager reports as unreported. It flattens each route's observations into one DTO per
 * URL and verb, and enqueues them as a single application inventory sensor message. The message
 * also carries the application's server path, virtual path and agent language. When no observation
 * is found, nothing is enqueued. The constructor binds DoJob as the job's delegate, so all the
 * work happens in that one method.
 */
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors.Jobs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using DalteNo.CommonConfig;
using LanlaTra.Client;
using System.Collections.Generic;

namespace LanlaTra.Sensors.ApplicationActivity
{
    public class SendApplicationInventoryJob : SimpleSensorBackgroundJob
    {
        private readonly RouteDiscoveryManager _routeDiscoveryManager;
        private readonly SensorsInitState _sensorsInitState;
        private readonly IAgentLangUtil _agentLangUtil;
        private readonly IConfig _config;
        private readonly MessageQueue _messageQueue;

        public SendApplicationInventoryJob(RouteDiscoveryManager routeDiscoveryManager, IAgentLangUtil agentLangUtil,
            SensorsInitState sensorsInitState, IConfig config, MessageQueue messageQueue) :
            base(SensorBackgroundJobType.SendApplicationInventory)
        {
            _routeDiscoveryManager = routeDiscoveryManager;
            _sensorsInitState = sensorsInitState;
            _agentLangUtil = agentLangUtil;
            _config = config;
            _messageQueue = messageQueue;
            // The delegate ignores its argument and runs DoJob.
            DelegateMethod = x => DoJob();
        }

        private void DoJob()
        {
            // Checked on each run and before any routes are requested, so no routes are asked for
            // while coverage is off.
            if (!RouteCoverageUtils.IsEnabled(_config))
            {
                return;
            }

            var newDiscoveredRoutes = _routeDiscoveryManager.GetUnreportedRoutes();

            var discoveredRoutes = new List<DiscoveredRouteDTO>();

            // A route with two observations, such as GET /a and POST /a, yields two DTOs that
            // share one Signature. A route with no observations yields none.
            foreach (var reportedRoute in newDiscoveredRoutes)
            {
                foreach (var observation in reportedRoute.Observations)
                {
                    discoveredRoutes.Add(new DiscoveredRouteDTO
                    {
                        Signature = reportedRoute.Signature,
                        Url = observation.Url,
                        Verb = observation.Verb
                    });
                }
            }

            // Routes with no observations leave the list empty, and no empty inventory message is
            // sent.
            if (discoveredRoutes.Count == 0)
            {
                return;
            }

            // The paths come from the application held in the shared init state, so every message
            // names the same application.
            var message = new ApplicationInventoryDTO
            {
                ServerPath = _sensorsInitState.Application.ServerPath,
                AppPath = _sensorsInitState.Application.VirtualPath,
                AppLanguage = _agentLangUtil.GetAgentLanguage(),
                Routes = discoveredRoutes
            };

            var profilerMsg = new SensorMessage(ProfilerMessageType.Sensors_ApplicationInventory, message);

            _messageQueue.EnqueueMessage(profilerMsg);
        }
    }
}
