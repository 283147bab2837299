using DalteNo.Logs;
using DalteNo.SensorsMessages;

namespace LanlaTra.Client
{
    public class MessageClientManager
    {
        private readonly IMessageClient _messageClient;

        public MessageClientManager(IMessageClient client)
        {
            _messageClient = client;
        }

        /// <summary>
        /// This function sends an initial startup message to the service. 
        /// </summary>
        /// <returns>
        /// The heartbeat settings that can be used to start the send heartbeat job.
        /// </returns>
        public ConfigPolicyDTO PublishStartupAndGetPolicyAndConfig(AppInfo appInfo)
        {
            // Null is returned when the call throws, so callers must handle a missing config and
            // policy.
            ConfigPolicyDTO response = null;
            try
            {
                response = _messageClient.GetConfigurationAndPolicyForApp(appInfo, false);
            }
            catch (System.Exception e)
            {
                // Every exception is logged and swallowed so a failed startup call does not stop
                // the application.
                Logging.LogError("Error getting initial config and policy. Error:{0}", e);
            }

            return response;
        }

    }
}
