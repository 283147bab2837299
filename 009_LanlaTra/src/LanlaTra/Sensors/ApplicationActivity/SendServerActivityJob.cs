/*
 * Reports server activity to the team server at a set interval and applies any updated server
 * features it returns. CreateServerActivityJob reads the interval from configuration and wraps
 * SendServerActivity in a SensorBackgroundJob, which calls it with the milliseconds elapsed since
 * its previous run. SendServerActivity adds up those intervals and contacts the server once the
 * total reaches the interval. It sends over the connection owned by the Azure message client and
 * writes the returned features back to the shared ServerInfo.
 */
namespace LanlaTra.Sensors.ApplicationActivity
{
    using DalteNo;
    using DalteNo.Config;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.Utilities;
    using LanlaTra.Sensors;
    using EvraRel.Azure;
    using NordaRel;
    using NordaRel.Request;

    /// <summary>
    /// class that sends server activity on a background worker thread (SensorBackgroundJob)
    /// </summary>
    public class SendServerActivityJob
    {
        /// <summary>
        /// Running total since the last send; each send resets it to zero, so any overshoot is
        /// dropped.
        /// </summary>
        private int _elapsedSinceLastMessage;
        private int _activityTimeoutMs;
        private ITeamServerCommunication _teamServerCommunication;

        public static SensorBackgroundJob CreateServerActivityJob()
        {
            int activityTimeout = CommonConfig.Config.Instance.GetIntValue("agent.polling.server_activity_ms");
            var message = new SendServerActivityJob(activityTimeout);
            return new SensorBackgroundJob(SensorBackgroundJobType.ServerActivity, message.SendServerActivity);
        }

        private SendServerActivityJob(int timeoutMs)
        {
            this._activityTimeoutMs = timeoutMs;
            // Requires the global message client to be an AzureMessageClient; with any other
            // client this cast throws.
            this._teamServerCommunication = ((AzureMessageClient)(LanlaTra.Client.MessageClient.Instance)).TeamServerComm;
        }

        private void SendServerActivity(int elapsedMs)
        {
            // keep track of elapsed time since last message
            _elapsedSinceLastMessage += elapsedMs;

            // to low, don't send yet
            if (_elapsedSinceLastMessage < _activityTimeoutMs)
            {
                // Example: with a 60000 ms interval and 25000 ms ticks, totals of 25000 and 50000
                // return here; 75000 sends and resets to 0, not to 15000.
                return;
            }

            // to high, send and reset
            _elapsedSinceLastMessage = 0;

            // Prepare details of current server
            IRequestServerInfo serverInfo = AzureEnvironment.Instance.ServerInfo;
            var serverActivity = new ServerActivityDTM();
            serverActivity.Defend = new ServerDefendActivityDTM();
            // The activity sent carries an empty log enhancer map.
            serverActivity.Defend.LogEnhancers = new System.Collections.Generic.Dictionary<long, int>();

            var serverActivityRequest = new ServerActivityRequest(serverInfo, serverActivity);
            // Waits for the reply on the background job's thread.
            var teamServerResponse = _teamServerCommunication.SendRequestAndWaitForResponse(serverActivityRequest);

            // Get config updates off server
            if (teamServerResponse.Status == ResponseStatus.Success && !string.IsNullOrEmpty(teamServerResponse.ResponseBody))
            {
                // Deserialize from server
                var serverFeatureConfig =
                    JsonUtil.DeserializeObject<ServerFeatureConfig>(teamServerResponse.ResponseBody);
                // Compares the stored features with the new ones. A change that needs a restart is
                // only logged, and the new config is stored either way.
                if (DalteNo.Config.ServerFeaturesHelper.DoesServerChangeRequireAppRestart(
                    serverInfo.FeatureConfig.Features, serverFeatureConfig.Features))
                {
                    Logging.LogWarning(
                        "Received new settings from server that require application restart.  " +
                        "Please restart your Azure App Service Web App to use the new settings.");
                }

                serverInfo.FeatureConfig = serverFeatureConfig;
                // GetConfigUpdate derives its version from serverInfo.ConfigVersion, so raising it
                // here lets that method detect the change.
                serverInfo.IncrementConfigVersion();
            }
        }
    }
}
