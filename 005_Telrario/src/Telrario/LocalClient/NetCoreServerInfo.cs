/*
 * Builds the server identity that TeamServer requests report for a .NET Core process. Name, path
 * and type are fixed once by the constructor, while activity time, feature config and a version
 * counter can change afterwards. When runtimeUtil reports an Azure environment, the App Service
 * branch is used; otherwise the default branch stores the caller's serverPath. In both branches a
 * non-empty "server.name" setting wins, and the machine name is the last fallback.
 */
using System;

using DalteNo.Configurations;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace Telrario.LocalClient
{
    public class NetCoreServerInfo : IRequestServerInfo
    {
        public NetCoreServerInfo(IConfiguration config, IRuntimeUtil runtimeUtil, IEnvironment environment, string serverPath)
        {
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
            ServerName = GetCustomServerName(config, environment) ?? environment.MachineName;
            ServerPath = serverPath;
            ServerType = "dotnet-core";
        }

        private void SetNetCoreServerInfoForAppService(IConfiguration config, IEnvironment environment)
        {
            // Each step returns null rather than an empty string when it has nothing, so the ??
            // chain falls through to the next source.
            ServerName = GetCustomServerName(config, environment) ?? BuildDefaultAppServiceServerName(environment) ?? environment.MachineName;
            ServerPath = "Azure Web App (.NET Core)";
            ServerType = "azurepaas";
        }

        /// <summary>
        /// Example: owner "sub+rgplan-westuswebspace" splits on '+' into "rgplan-westuswebspace",
        /// which becomes "rgplan-westus" once "webspace" is removed. The first dash is at index 6,
        /// so the result is "rgplan - westus", unless REGION_NAME is set, which replaces "westus".
        /// </summary>
        private string BuildDefaultAppServiceServerName(IEnvironment environment)
        {
            var ownerName = environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            var regionName = environment.GetEnvironmentVariable("REGION_NAME");

            // Azure WEBSITE_OWNER_NAME look like: <subscription-id>+<resource-group><hosting-plan>-<region>webspace(-<server>)

            try
            {
                if (!string.IsNullOrEmpty(ownerName))
                {
                    var parts = ownerName.Split('+');

                    // An owner value with no '+' or more than one '+' gives no parsed name.
                    if (parts.Length == 2)
                    {
                        ownerName = parts[1].Replace("webspace", "");

                        var ix = ownerName.IndexOf("-");
                        // The test needs the dash at index 2 or later, so a missing dash (-1) or a
                        // name prefix shorter than two characters falls through to null.
                        if (ix > 1)
                        {
                            var appName = ownerName.Substring(0, ix);

                            if (string.IsNullOrEmpty(regionName))
                            {
                                regionName = ownerName.Substring(ix + 1);
                            }

                            return appName + " - " + regionName;
                        }
                    }
                }
            }
            catch
            {
            }

            // Any exception during parsing is swallowed, so the caller falls back to the machine
            // name.
            return null;
        }

        private static string GetCustomServerName(IConfiguration config, IEnvironment environment)
        {
            var serverName = config.GetStringValue("server.name");
            // An empty setting is treated as absent.
            if (!string.IsNullOrEmpty(serverName))
            {
                return serverName;
            }

            return null;
        }

        public string ServerType { get; private set; }

        public string ServerPath { get; private set; }

        public string ServerName { get; private set; }

        public DateTime ServerActivityLastUpdate { get; set; }

        public ServerFeatureConfig FeatureConfig { get; set; }

        public int ConfigVersion { get; private set; }

        /// <summary>
        /// ConfigVersion is only changed here, by one per call.
        /// </summary>
        public void IncrementConfigVersion()
        {
            ConfigVersion++;
        }
    }
}
