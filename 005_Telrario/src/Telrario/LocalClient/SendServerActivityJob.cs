/*
 * A background job that sends a server activity request once enough time has built up, and takes
 * the feature config returned with it. Each call adds its elapsed milliseconds to a counter. When
 * the counter reaches the timeout, it resets and sends a blocking request. A successful response
 * replaces ServerInfo.FeatureConfig and bumps its config version, which raises the combined
 * version that GetConfigUpdate compares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.BackgroundJobs;
using NordaRel;
using NordaRel.Requests;

namespace Telrario.LocalClient
{
    public class SendServerActivityJob : SimpleSensorBackgroundJob
    {
        private int _elapsedSinceLastMessage;
        private readonly LocalClientEnvironment _clientEnvironment;
        /// <summary>
        /// 30000 ms unless the constructor finds a positive override.
        /// </summary>
        private readonly int _activityTimeoutMs = (int)TimeSpan.FromSeconds(30).TotalMilliseconds; // default of 30 seconds
        private readonly ITeamServerCommunication _teamServerCommunication;

        public SendServerActivityJob(LocalClientEnvironment clientEnvironment, IConfiguration config, ITeamServerCommunication teamServerCommunication)
            : base(SensorBackgroundJobType.SendServerActivity)
        {
            // Zero or a negative value keeps the default; for example, 10000 makes the job send
            // every 10 seconds.
            int overrideTimeoutMs = config.GetIntValue("agent.polling.server_activity_ms");
            if (overrideTimeoutMs > 0)
            {
                _activityTimeoutMs = overrideTimeoutMs;
            }
            // Makes SendServerActivity the job's work, called with the milliseconds elapsed since
            // the previous call.
            DelegateMethod = SendServerActivity;

            _clientEnvironment = clientEnvironment;
            _teamServerCommunication = teamServerCommunication;
        }

        private void SendServerActivity(int elapsedMs)
        {
            // Example with a 30000 ms timeout and 10000 ms ticks: the totals 10000 and 20000
            // return early, and 30000 sends. The counter goes back to 0 rather than dropping by
            // the timeout, so any overshoot (25000 + 10000 = 35000) is discarded.
            _elapsedSinceLastMessage += elapsedMs;
            if (_elapsedSinceLastMessage < _activityTimeoutMs)
            {
                return;
            }
            _elapsedSinceLastMessage = 0;

            IRequestServerInfo serverInfo = _clientEnvironment.ServerInfo;

            // send the HB and nothing else
            ServerActivityDTM serverActivityDtm = new ServerActivityDTM
            {
                Protect = new ServerProtectActivityDTM
                {
                    LogEnhancers = new Dictionary<long, int>()
                }
            };
            ServerActivityRequest serverActivityRequest = new ServerActivityRequest(serverInfo, serverActivityDtm);
            // Blocks until the server replies. A failure or empty body leaves the current config
            // untouched until the next period.
            TeamServerResponse response = _teamServerCommunication.SendRequestAndWaitForResponse(serverActivityRequest);
            if (response.Status == ResponseStatus.Success && !string.IsNullOrEmpty(response.ResponseBody))
            {
                // The response is the server feature config
                ServerFeatureConfig newFeatureConfig = JsonUtil.DeserializeObject<ServerFeatureConfig>(response.ResponseBody);

                // if enabled status changed, log a WARN so that we notice it in the console logs.
                if (serverInfo.FeatureConfig != null && ServerFeaturesHelper.DoesServerChangeRequireAppRestart(serverInfo.FeatureConfig.Features, newFeatureConfig.Features))
                {
                    Logging.LogWarning("Received new settings from server that require application restart.  Please restart your Azure App Service Web App to use the new settings.");
                }
                serverInfo.FeatureConfig = newFeatureConfig;
                // Bumping the version makes GetConfigUpdate's combined version larger than what
                // callers hold, so they rebuild their settings.
                serverInfo.IncrementConfigVersion();
            }
        }
    }
}
