using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using LanlaTra.Sensors.Utilities;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using LanlaTra.Sensors;
using DalteNo.Utilities;

namespace Telrario.LocalClient
{
    /// <summary>
    /// Each method assembles a server info and matching supplemental data for one hosting setup,
    /// then wraps both in a new LocalClientEnvironment.
    /// </summary>
    public class LocalClientEnvironmentFactory
    {
        /// <summary>
        /// Create a local client context for a container with IIS hosting
        /// </summary>
        /// <param name="config">Configuration</param>
        /// <param name="appInfo">App information to send</param>
        public static LocalClientEnvironment CreateContainerEnvironment(IConfiguration config, AppInfo appInfo, IEnvironment environment, IRegistry registry, SensorsInitState sensorsInitState)
        {
            // The server path is read from CmdUtil on every call and passed to the server info.
            var serverPath = CmdUtil.ServerPath;

            IISContainerServerInfo serverInfo = new IISContainerServerInfo(config, environment, registry, serverPath);
            // The supplemental data is built from the server info, so the server info must be
            // constructed first.
            ServerSupplementalData supplementalData = IISContainerServerSupplementalData.Create(serverInfo, environment, registry);
            return new LocalClientEnvironment(serverInfo, supplementalData, config, appInfo, environment, sensorsInitState);
        }

        /// <summary>
        /// Create a local client context for an Azure App Service application
        /// </summary>
        /// <param name="config">Configuration</param>
        /// <param name="appInfo">App information to send</param>
        public static LocalClientEnvironment CreateAzureEnvironment(IConfiguration config, AppInfo appInfo, IEnvironment environment, SensorsInitState sensorsInitState)
        {
            AzureAppServiceServerInfo serverInfo = new AzureAppServiceServerInfo(config, environment);
            // The Azure supplemental data depends only on the environment, so no server info or
            // server path is passed in.
            ServerSupplementalData supplementalData = AzureServerSupplementalData.Create(environment);
            return new LocalClientEnvironment(serverInfo, supplementalData, config, appInfo, environment, sensorsInitState);
        }

        /// <summary>
        /// Create a local client context a NetCore application
        /// </summary>
        /// <param name="config">Configuration</param>
        /// <param name="appInfo">App information to send</param>
        public static LocalClientEnvironment CreateNetCoreEnvironment(IConfiguration config, AppInfo appInfo, IEnvironment environment, IRuntimeUtil runtimeUtil, SensorsInitState sensorsInitState)
        {
            var serverPath = CmdUtil.ServerPath;

            NetCoreServerInfo serverInfo = new NetCoreServerInfo(config, runtimeUtil, environment, serverPath);
            // The supplemental data takes the server info, so the server info has to be created
            // before this line.
            ServerSupplementalData supplementalData = NetCoreSupplementalData.Create(serverInfo, environment, runtimeUtil);
            return new LocalClientEnvironment(serverInfo, supplementalData, config, appInfo, environment, sensorsInitState);
        }
    }
}
