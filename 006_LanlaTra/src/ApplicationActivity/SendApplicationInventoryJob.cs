/*
 * Periodically reports routes that the route discovery manager has not yet reported, as one
 * application inventory message on the message queue. The constructor registers
 * SendDiscoveredRoutes as the job's delegate and subscribes to configuration changes, so the
 * cached enable flag follows the two config keys. Each run flattens the unreported routes into one
 * entry per observed URL and verb, then wraps them with the application's identity and the agent
 * language. A run with nothing to send returns without queuing a message.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;

namespace LanlaTra.ApplicationActivity
{
    /// <summary>
    /// A job that sends application inventory messages to TeamServer
    /// </summary>
    public class SendApplicationInventoryJob : SimpleSensorBackgroundJob
    {
        private const string AssessEnableKey = "assess.enable";
        private const string RouteCoverageEnableKey = "agent.route_coverage.enable";

        private readonly RouteDiscoveryManager _routeDiscoveryManager;
        private readonly SensorsInitState _sensorsInitState;
        private readonly IAgentLangUtil _agentLangUtil;
        private readonly IConfiguration _config;
        private readonly MessageQueue _messageQueue;
        /// <summary>
        /// True only when both assess and route coverage are enabled; ConfigChanged rewrites it and
        /// each job run reads it.
        /// </summary>
        private bool _routeCoverageEnabled;

        public SendApplicationInventoryJob(RouteDiscoveryManager routeDiscoveryManager, IAgentLangUtil agentLangUtil, SensorsInitState sensorsInitState, IConfiguration config, MessageQueue messageQueue) : base(SensorBackgroundJobType.SendApplicationInventory)
        {
            _routeDiscoveryManager = routeDiscoveryManager;
            _sensorsInitState = sensorsInitState;
            _agentLangUtil = agentLangUtil;
            _config = config;
            _messageQueue = messageQueue;
            DelegateMethod = SendDiscoveredRoutes;

            // The handler keeps _routeCoverageEnabled current after the initial read on the next
            // line.
            _config.ConfigChanged += ConfigChanged;
            _routeCoverageEnabled = _config.GetBoolValue(AssessEnableKey) && _config.GetBoolValue(RouteCoverageEnableKey);
        }

        /// <summary>
        /// Sends any unreported discovered routes
        /// </summary>
        private void SendDiscoveredRoutes(int elapsedMs)
        {
            // The elapsedMs argument is not used, so this check runs on every invocation.
            if (!_routeCoverageEnabled)
            {
                return;
            }
            var routeList = _routeDiscoveryManager.GetUnreportedRoutes();

            if (routeList.Count == 0)
            {
                // nothing to send
                return;
            }

            var appRoutes = new List<DiscoveredRouteDTO>();

            // Convert from RouteBasedCoverageDTM to DiscoveredRouteDTO, one per observation
            foreach (var routeMethod in routeList)
            {
                // A route with two observations yields two entries that share its signature; a
                // route with none yields nothing.
                foreach (var observation in routeMethod.Observations)
                {
                    appRoutes.Add(new DiscoveredRouteDTO
                    {
                        Signature = routeMethod.Signature,
                        Url = observation.Url,
                        Verb = observation.Verb
                    });
                }
            }

            // Routes can exist and still carry no observations, so the flattened list is checked
            // again.
            if (appRoutes.Count == 0)
            {
                // nothing to send
                return;
            }

            var messageDTO = new ApplicationInventoryDTO
            {
                ServerPath = _sensorsInitState.Application.ServerPath,
                AppVirtualPath = _sensorsInitState.Application.VirtualPath,
                AppName = _sensorsInitState.Application.AppName,
                AppPhysicalPath = _sensorsInitState.Application.PhysicalPath,
                AppLanguage = _agentLangUtil.GetAgentLanguage(),
                Routes = appRoutes
            };
            var message = new SensorMessage(ProfilerMessageType.ApplicationInventory, messageDTO);
            _messageQueue.EnqueueMessage(message);
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Other config changes are ignored; a change to either key recomputes the flag from
            // both current values.
            if (e.ChangedContainsAny(new []{AssessEnableKey, RouteCoverageEnableKey}))
            {
                _routeCoverageEnabled = _config.GetBoolValue(AssessEnableKey) && _config.GetBoolValue(RouteCoverageEnableKey);
            }
        }
    }
}
