/*
 * Works out how a .NET Core host identifies itself by a name, a path and a server type. These are
 * chosen once in the constructor, depending on whether the runtime reports an Azure environment.
 * Both paths prefer a non-empty configured server name. The Azure path then tries a name built
 * from App Service environment variables, and both paths fall back to the machine name.
 * ConfigVersion starts at zero and changes only through IncrementConfigVersion, while callers set
 * ServerActivityLastUpdate and FeatureConfig.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using System;

namespace Telrario.LocalClient
{
    public class NetCoreServerInfo : IRequestServerInfo
    {
        public string ServerType { get; private set; }
        public string ServerPath { get; private set; }
        public string ServerName { get; private set; }
        public DateTime ServerActivityLastUpdate { get; set; }
        public ServerFeatureConfig FeatureConfig { get; set; }
        public int ConfigVersion { get; private set; }

        public NetCoreServerInfo(IConfiguration config,
            IRuntimeUtil runtimeUtil,
            IEnvironment environment,
            string serverPath)
        {
            // Exactly one of the two setters runs, so every constructed instance has ServerName,
            // ServerPath and ServerType assigned.
            if (runtimeUtil.AzureEnvironment)
            {
                SetNetCoreServerInfoForAppService(config, environment);
            }
            else
            {
                SetNetCoreServerInfoDefault(config, environment, serverPath);
            }
        }

        private void SetNetCoreServerInfoDefault(IConfiguration config, IEnvironment environment, string serverPath)
        {
            var serverName = GetCustomServerName(config, environment);
            if (serverName is null)
            {
                serverName = environment.MachineName;
            }
            ServerName = serverName;
            ServerPath = serverPath;
            ServerType = DalteNo.ServerType.WinOrLinux_IIS;
        }

        private void SetNetCoreServerInfoForAppService(IConfiguration config, IEnvironment environment)
        {
            var serverName = GetCustomServerName(config, environment);

            if (serverName is null)
            {
                serverName = BuildDefaultAppServiceServerName(environment);
                if (serverName is null)
                {
                    serverName = environment.MachineName;
                }
            }

            ServerName = serverName;
            // On App Service the serverPath argument is ignored and this fixed path is used
            // instead.
            ServerPath = @"d:\\home\\site\\wwwroot";
            ServerType = DalteNo.ServerType.AZURE_SITE_SERVICE;
        }

        private string BuildDefaultAppServiceServerName(IEnvironment environment)
        {
            string websiteHostname = environment.GetEnvironmentVariable(NetCoreConstants.AppService.WEBSITE_HOSTNAME);
            string ipAddress = environment.GetEnvironmentVariable(NetCoreConstants.AppService.WEBSITE_PRIVATE_IP);

            try
            {
                if (string.IsNullOrEmpty(websiteHostname))
                {
                    return null;
                }

                // The hostname needs exactly one '+', and every "_0" is removed from the part
                // after it; for example "site+app_0.node" gives "app.node".
                string[] split = websiteHostname.Split('+');
                if (split.Length != 2)
                {
                    return null;
                }
                string machineName = split[1].Replace("_0", "");

                int indexOfDot = machineName.IndexOf(".");
                // A dot at index 0 or 1, or no dot at all, returns null, so the service name
                // always has at least two characters.
                if (indexOfDot <= 1)
                {
                    return null;
                }

                string serviceName = machineName.Substring(0, indexOfDot);
                // When there is no private IP variable, the text after the first dot is used
                // instead, so "app.node" becomes "app-node".
                if (string.IsNullOrEmpty(ipAddress))
                {
                    ipAddress = machineName.Substring(indexOfDot + 1);
                }

                return serviceName + "-" + ipAddress;
            }
            catch { }
            return null;
        }

        private static string GetCustomServerName(IConfiguration config, IEnvironment environment)
        {
            // An empty configured value counts as unset, so callers only ever get null or a
            // non-empty name.
            var customServerName = config.GetStringValue(NetCoreConstants.Config.SERVER_NAME);
            if (string.IsNullOrEmpty(customServerName))
            {
                return null;
            }
            return customServerName;
        }

        public void IncrementConfigVersion()
        {
            ConfigVersion++;
        }
    }
}
