/*
 * Describes the hosting server of a .NET Core process, choosing either an Azure App Service
 * profile or a default profile once, in the constructor. The server name always prefers the
 * server.name setting. On Azure it next tries a name parsed from App Service variables, and both
 * profiles end with the machine name. FeatureConfig changes are pushed to subscribers through
 * FeatureConfigUpdated.
 */
using System;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Platform.Server.NetCore
{
    [Obsolete("Consider using the UnifiedServerInfo type.")]
    public class NetCoreServerInfo : IRequestServerInfo
    {
        public string ServerType { get; private set; }

        public string ServerPath { get; private set; }

        public string ServerName { get; private set; }

        public DateTime ServerActivityLastUpdate { get; set; }

        private ServerFeatureConfig _featureConfig;

        public ServerFeatureConfig FeatureConfig
        {
            get => _featureConfig;
            // Keeps the previous value before assigning, so the event carries both old and new
            // configuration; it fires on every set, even when the value is unchanged.
            set
            {
                var current = _featureConfig;
                _featureConfig = value;
                FeatureConfigUpdated?.Invoke(this, new FeatureConfigUpdatedArgs(current, value));
            }
        }

        public event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated;

        public NetCoreServerInfo(IConfiguration config, IRuntimeUtil runtimeUtil, IEnvironmentWrap environmentWrap, string serverPath)
        {
            // Exactly one of the two setters runs; on Azure the serverPath argument is ignored and
            // a fixed descriptive path is used instead.
            if (runtimeUtil.AzureEnvironment)
            {
                SetNetCoreServerInfoForAppService(config, environmentWrap);
                return;
            }

            SetNetCoreServerInfoDefault(config, environmentWrap, serverPath);
        }

        private void SetNetCoreServerInfoDefault(IConfiguration config, IEnvironmentWrap environmentWrap, string serverPath)
        {
            ServerName = GetCustomServerName(config) ?? environmentWrap.MachineName;
            ServerPath = serverPath;
            ServerType = "dotnet-core";
        }

        private void SetNetCoreServerInfoForAppService(IConfiguration config, IEnvironmentWrap environmentWrap)
        {
            ServerName = GetCustomServerName(config) ?? BuildDefaultAppServiceServerName(environmentWrap) ?? environmentWrap.MachineName;
            ServerPath = "Azure Web App (.NET Core)";
            ServerType = "azurepaas";
        }
        
        /// <summary>
        /// Expects WEBSITE_OWNER_NAME as two '+'-separated parts. For example,
        /// "id+grp-Westwebspace" becomes "grp-West" once "webspace" is removed; the dash at index 3
        /// splits it, giving "grp - West". A set REGION_NAME replaces the parsed location. Returns
        /// null when the shape does not match or the dash sits at index 0 or 1.
        /// </summary>
        private string BuildDefaultAppServiceServerName(IEnvironmentWrap environmentWrap)
        {
            var ownerName = environmentWrap.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            var location = environmentWrap.GetEnvironmentVariable("REGION_NAME");
              
            try
            {
                if (!string.IsNullOrEmpty(ownerName))
                {
                    var composite = ownerName.Split('+');
                    if (composite.Length == 2)
                    {
                        ownerName = composite[1].Replace("webspace","");
                        var endOfName = ownerName.IndexOf("-", StringComparison.Ordinal);
                        if (endOfName > 1)
                        {
                            var finalName = ownerName.Substring(0, endOfName);
                            if (string.IsNullOrEmpty(location))
                            {
                                location = ownerName.Substring(endOfName + 1);
                            }
                            return finalName + " - " + location;
                        }
                    }
                }
            }
            catch { }

            return null;
        }
        
        /// <summary>
        /// Treats an empty setting like a missing one by returning null, so the ?? chains in the
        /// callers move on to the next source.
        /// </summary>
        private static string GetCustomServerName(IConfiguration config)
        {
            var serverName = config.GetStringValue("server.name");
            if (!string.IsNullOrEmpty(serverName))
            {
                return serverName;
            }

            return null;
        }
    }
}
