/*
 * Runs as a background job that every ten seconds gathers routes the route repository reports as
 * unreported and queues them to the team server as one SendApplicationInventory command. The job
 * works only while both assess.enable and agent.route_coverage.enable are true. The constructor
 * reads both flags, and OnConfigChanged recomputes them whenever either key changes. Dispose
 * removes the event subscription, so the configuration no longer holds a reference to the job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Extensions;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer.Services;
using static Telrario.TeamServer.Services.Commands.SendApplicationInventory;

namespace LanlaTra.Product.Inventory
{
    public class SendApplicationInventoryJob : IBackgroundJob, IDisposable
    {
        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly IAgentLangUtil _agentLangUtil;
        private readonly IConfiguration _config;
        private readonly ITeamServerService _teamServerClient;

        /// <summary>
        /// Written by OnConfigChanged and read by Process, so a configuration change takes effect
        /// on the next ten-second run.
        /// </summary>
        private bool _enabled;

        public SendApplicationInventoryJob(
            IDiscoveredRouteRepository discoveredRouteRepository,
            IAgentLangUtil agentLangUtil,
            ISensorsEnvironment sensorsEnvironment,
            IConfiguration config,
            ITeamServerService teamServerClient)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _agentLangUtil = agentLangUtil;
            _sensorsEnvironment = sensorsEnvironment;
            _teamServerClient = teamServerClient;
            _config = config;

            // Subscribes before reading the flags.
            _config.ConfigChanged += OnConfigChanged;
            _enabled = _config.GetBoolValue("assess.enable")
                       && _config.GetBoolValue("agent.route_coverage.enable");
        }

        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(10);

        public string Name { get; } = nameof(SendApplicationInventoryJob);

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (!_enabled)
            {
                return Task.CompletedTask;
            }

            // An empty result ends the run without building or enqueuing a command.
            var routes = _discoveredRouteRepository.GetUnreportedRoutes();
            if (routes.Count <= 0)
            {
                return Task.CompletedTask;
            }

            var reportableRoutes = new List<Route>();
            foreach (var route in routes)
            {
                // Copies only the signature, verb and URL of each discovered route into the
                // message type sent to the team server.
                reportableRoutes.Add(new Route(route.Signature, route.Verb, route.Url));
            }

            if (reportableRoutes.Count == 0)
            {
                return Task.CompletedTask;
            }

            var appInfo = _sensorsEnvironment.AppInfo;
            var serverInfo = _sensorsEnvironment.ServerInfo;
            // Server and application details are read fresh on every run, so the command reflects
            // the environment at the moment it is queued.
            var command = new Command(
                serverInfo.ServerName,
                serverInfo.ServerPath,
                serverInfo.ServerType,
                _agentLangUtil.GetAgentLanguage(),
                appInfo.AppName,
                appInfo.VirtualPath,
                appInfo.EndorsedSessionId,
                reportableRoutes);

            // The command is handed to the client's queue and not awaited, which is why Process
            // can return an already completed task.
            _teamServerClient.EnqueueCommand(command);

            return Task.CompletedTask;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to unrelated keys leave _enabled untouched.
            if (!e.ChangedContainsAny(
                "assess.enable",
                "agent.route_coverage.enable"))
            {
                return;
            }

            _enabled = _config.GetBoolValue("assess.enable")
                && _config.GetBoolValue("agent.route_coverage.enable");
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
