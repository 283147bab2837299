using System;
using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Client;
using LanlaTra.Sensors;
using NordaRel.Exception;
using NordaRel.Request;

namespace NordaRel.LocalClient
{
    /// <summary>
    /// Background job that periodically reports server activity. It replaces the stored features
    /// with the server's reply and bumps the config version so sensors pick up the change.
    /// </summary>
    public class SendServerActivityJob: SensorBackgroundJob
    {
        public SendServerActivityJob(LocalClientEnvironment clientEnvironment) : 
            base(SensorBackgroundJobType.ServerActivity) {
            // Defaults to 30000 ms. Only a positive configured value overrides it, so 0 or a
            // negative value keeps the default.
            var activityTimeout = TimeSpan.FromSeconds(30);
            _activityTimeoutMs = (int)activityTimeout.TotalMilliseconds;
            var agentPollingMs = Config.Instance.GetIntValue("agent.polling.server_activity_ms", null, null);
            if (agentPollingMs > 0) {
                _activityTimeoutMs = agentPollingMs;
            }
            DelegateMethod = SendServerActivity;
            _clientEnvironment = clientEnvironment;
            // Requires MessageClient.Instance to be a LocalMessageClient. Any other client makes
            // this cast throw.
            _teamServerCommunication = ((LocalMessageClient)MessageClient.Instance).TeamServerComm;
        }

        private int _elapsedSinceLastMessage;
        private readonly LocalClientEnvironment _clientEnvironment;
        private int _activityTimeoutMs;
        private ITeamServerCommunication _teamServerCommunication;

        private void SendServerActivity(int elapsedMs) {
            // Ticks accumulate. With 5000 ms ticks and a 30000 ms timeout, the sixth tick sends.
            _elapsedSinceLastMessage += elapsedMs;
            if (_elapsedSinceLastMessage < _activityTimeoutMs) {
                return;
            }

            // mark it as 0 so we start our time to wait for the next activity message
            _elapsedSinceLastMessage = 0;

            var serverInfo = _clientEnvironment.ServerInfo;
            // Activity is always sent with an empty log enhancer map.
            var activityDTM = new ServerActivityDTM {
                Defend = new ServerDefendActivityDTM {
                    LogEnhancers = new Dictionary<long, int> ()
                }
            };

            var request = new ServerActivityRequest(serverInfo, activityDTM);
            var response = _teamServerCommunication.SendRequestAndWaitForResponse(request);

            // A failed or empty response leaves the features and config version unchanged. The
            // timer was already reset, so the next try waits a full interval.
            if (response.Status == ResponseStatus.Success && !string.IsNullOrEmpty(response.ResponseBody)) {
                var newFeatures = JsonUtil.DeserializeObject<ServerFeatureConfig>(response.ResponseBody);

                // examine our features to see if there are security related ones, and tell the user that their app
                // needs to be restarted
                if (ServerFeaturesHelper.DoesServerChangeRequireAppRestart(serverInfo.FeatureConfig.Features,
                    newFeatures.Features)) {
                    Logging.LogWarning("Received new settings from server that require application restart.  " +
                                       "Please restart your Azure App Service Web App to use the new settings.");
                }

                serverInfo.FeatureConfig = newFeatures;

                // we update the config version on the server after updating features since we are using that feature
                // in the get config call.  Later when the Profiler polls the local web service, we will detect new 
                // features and make the appropriate changes
                serverInfo.IncrementConfigVersion();
            }
        }
    }
}
