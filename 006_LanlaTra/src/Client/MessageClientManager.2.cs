using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using System;

namespace LanlaTra.Client
{
    /// <summary>
    ///     This class allows for initialization and global management of the MessageClient, the class that
    ///     is used by Sensors to talk to the Telrario Service.
    /// </summary>
    public static class MessageClientManager
    {
        /// <summary>
        ///     This represents the singleton used by Sensors for making calls to the TelrarioService.
        /// </summary>
        [Obsolete("Use ctor injection instead.")]
        public static IMessageClient Instance { get; private set; }

        /// <summary>
        ///     This is used in the Sensors code startup process to indicate which specific IMessageClient should be used
        ///     for sending messages to the Telrario Service.
        /// </summary>
        public static void Initialize(IMessageClient client)
        {
            // This replaces any earlier client; it must run before any send or startup call, since
            // Instance is used without a null check.
            Instance = client;
        }

        /// <summary>
        ///     Communicates the AppInfo message container object to the Telrario Service, indicating that this app is starting,
        ///     getting the policy and config if it is supposed to start, and also returning a status of whether or not it should start
        /// 
        ///     This is a synchronous call. Upon failure null is returned.
        /// </summary>
        public static ConfigPolicyDTO PublishStartupAndGetPolicyAndConfig(AppInfo appInfo, bool netCore)
        {
            ConfigPolicyDTO ret = null;
            try
            {
                // A null Instance throws inside the try and is logged, so callers get null.
                ret = Instance.GetConfigurationAndPolicyForApp(appInfo, netCore);
            }
            catch (Exception e)
            {
                Logging.LogError("Error getting initial config and policy. Error:{0}", e);
            }

            return ret;
        }
    }
}
