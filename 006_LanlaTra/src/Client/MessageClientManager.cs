using System;
using DalteNo.Logs;
using DalteNo.SensorsMessages;

namespace LanlaTra.Client
{
    /// <summary>
    /// An class that sits between the Profiler.Service.Client and the Sensors that need access to the service
    /// </summary>
    public class MessageClientManager
    {
        private readonly IMessageClient _client;

        public MessageClientManager(IMessageClient client)
        {
            _client = client;
        }

        /// <summary>
        /// This is called during startup to receive the initial configuration and policy.
        /// It will be called after the startup message is sent to the server
        /// </summary>
        /// <param name="appInfo"></param>
        /// <returns></returns>
        public ConfigPolicyDTO PublishStartupAndGetPolicyAndConfig(AppInfo appInfo)
        {
            ConfigPolicyDTO policyConfig = null;
            try
            {
                // Any failure is logged and null is returned, so callers must handle a null policy
                // and config.
                policyConfig = _client.GetConfigurationAndPolicyForApp(appInfo, false);
            }
            catch (Exception ex)
            {
                Logging.LogError("Error getting initial config and policy. Error:{0}", ex);
            }
            return policyConfig;
        }
    }
}
