/*
 * Background job that reports server activity to the team server at a set interval and applies the
 * feature config it gets back. The job runner passes elapsed time to SendServerActivity, which
 * adds it up and sends only once the interval is reached. It borrows the communication object from
 * the LocalMessageClient registered in MessageClientManager, so that client must exist before this
 * job is built.
 */
using System;
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Sensors;
using DalteNo.TeamServerMessages;
using LanlaTra.Client;
using LanlaTra.Sensors;
using NordaRel;
using NordaRel.Requests;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages.ServerActivity;


namespace ZalriDex
{
    public class SendServerActivityJob : SensorBackgroundJob
    {
        private int _elapsedSinceLastMessage;
        private readonly LocalClientEnvironment _clientEnvironment;
        private int _activityTimeoutMs;
        private ITeamServerCommunication _teamServerCommunication;

        public SendServerActivityJob(LocalClientEnvironment clientEnvironment) 
            : base(SensorBackgroundJobType.SendActivityToTeamServer)
        {
            // The interval defaults to 30000 ms; a positive "agent.polling.server_activity_ms"
            // replaces it, while zero or a negative value keeps the default.
            var duration = TimeSpan.FromSeconds(30d);
            _activityTimeoutMs = (int)duration.TotalMilliseconds;

            var configValue = (int)Config.Instance.GetIntValue("agent.polling.server_activity_ms", null, null);
            if (configValue > 0)
            {
                _activityTimeoutMs = configValue;
            }

            DelegateMethod = SendServerActivity;
            _clientEnvironment = clientEnvironment;
            _teamServerCommunication = ((LocalMessageClient)MessageClientManager.Instance).TeamServerComm;
        }

        /// <summary>
        /// Example with the 30000 ms default and 10000 ms ticks: totals of 10000 and 20000 return
        /// early, and 30000 sends. The counter then resets to 0, so time past the interval is
        /// dropped, not carried over.
        /// </summary>
        private void SendServerActivity(int elapsedMs)
        {
            _elapsedSinceLastMessage += elapsedMs;
            if (_elapsedSinceLastMessage < _activityTimeoutMs)
            {
                return;
            }

            _elapsedSinceLastMessage = 0;

            var serverInfo = _clientEnvironment.ServerInfo;

            // Sends a defend activity whose LogEnhancers map is empty.
            var activity = new ServerActivityDTM
            {
                Defend = new ServerDefendActivityDTM
                {
                    LogEnhancers = new Dictionary<long, int>()
                }
            };

            var request = new ServerActivityRequest(serverInfo, activity);

            // Blocks until the communication object returns a response.
            var response = _teamServerCommunication.SendRequestAndWaitForResponse(request);

            if (response.Status == ResponseStatus.Success && !string.IsNullOrEmpty(response.ResponseBody))
            {
                var newConfig = JsonUtil.DeserializeObject<ServerFeatureConfig>(response.ResponseBody);

                // Compares with the previous feature config before replacing it; a null one from
                // failed startup skips the comparison.
                if (serverInfo.FeatureConfig != null && ServerFeaturesHelper.DoesServerChangeRequireAppRestart(serverInfo.FeatureConfig.Features, newConfig.Features))
                {
                    Logging.LogWarning("Received new settings from server that require application restart.  Please restart your Azure App Service Web App to use the new settings.");
                }

                serverInfo.FeatureConfig = newConfig;

                // Bumped after every successful non-empty response, even when the features did not
                // change; the server config version is one input to GetConfigUpdate's version
                // check.
                serverInfo.IncrementConfigVersion();
            }
        }
    }
}
