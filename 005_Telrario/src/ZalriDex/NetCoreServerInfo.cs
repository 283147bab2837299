/*
 * Works out the server name, path and type reported for a .NET Core process. It uses Azure App
 * Service values when the runtime reports an Azure environment and host values otherwise. On both
 * paths a non-empty "server.name" setting overrides the name. It also carries a settable feature
 * config, a last-activity time and a config version counter that starts at 0 and grows only
 * through IncrementConfigVersion.
 */
using System;
using DalteNo.Wrappers;
using DalteNo.CommonConfig;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;

namespace ZalriDex
{
    public class NetCoreServerInfo : IRequestServerInfo
    {
        public NetCoreServerInfo(Config config, IEnvironment environment, string serverPath)
        {
            if (DalteNo.Utilities.RuntimeUtil.IsAzureEnvironment())
            {
                SetNetCoreServerInfoForAppService(config, environment);
            }
            else
            {
                SetNetCoreServerInfoDefault(config, environment, serverPath);
            }
        }
            
        private void SetNetCoreServerInfoDefault(Config config, IEnvironment environment, string serverPath)
        {
            ServerName = GetCustomServerName(config, environment) ?? environment.MachineName;
            ServerPath = serverPath;
            ServerType = "dotnet-core";
        }

        private void SetNetCoreServerInfoForAppService(Config config, IEnvironment environment)
        {
            // Name falls back in order: the configured name, then a plan-and-region name built
            // from App Service variables, then the machine name.
            ServerName = GetCustomServerName(config, environment) ?? BuildDefaultAppServiceServerName(environment) ?? environment.MachineName;
            ServerPath = "Azure Web App (.NET Core)";
            ServerType = "azurepaas";
        }

        /// <summary>
        /// Builds "plan - region" from WEBSITE_OWNER_NAME. It returns null when that variable is
        /// empty, does not split into exactly two parts on '+', or has no hyphen past index 1.
        /// Example: "sub+myplan-eastuswebspace" splits to "myplan-eastuswebspace", loses "webspace"
        /// to give "myplan-eastus", and the hyphen at index 6 yields "myplan - eastus"; a set
        /// REGION_NAME replaces "eastus".
        /// </summary>
        private string BuildDefaultAppServiceServerName(IEnvironment environment)
        {
            var ownerName = environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            var regionName = environment.GetEnvironmentVariable("REGION_NAME");

            try
            {
                if (!string.IsNullOrEmpty(ownerName))
                {
                    var ownerNameParts = ownerName.Split('+');
                    if (ownerNameParts.Length == 2)
                    {
                        ownerName = ownerNameParts[1].Replace("webspace", "");

                        var hyphenIndex = ownerName.IndexOf("-");
                        if (hyphenIndex > 1)
                        {
                            var appServicePlan = ownerName.Substring(0, hyphenIndex);
                            if (string.IsNullOrEmpty(regionName))
                            {
                                regionName = ownerName.Substring(hyphenIndex + 1);
                            }

                            return appServicePlan + " - " + regionName;
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }
            return null;
        }

        /// <summary>
        /// Treats a null or empty "server.name" the same as an absent one, so the caller's fallback
        /// applies.
        /// </summary>
        private static string GetCustomServerName(Config config, IEnvironment environment)
        {
            var customServerName = config.GetStringValue("server.name", null, null);
            if (!string.IsNullOrEmpty(customServerName))
            {
                return customServerName;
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
        /// SendServerActivityJob calls this on the environment's server info after each successful
        /// activity response with a non-empty body.
        /// </summary>
        public void IncrementConfigVersion()
        {
            ConfigVersion++;
        }
    }
}
