/*
 * Describes a .NET Core host for the team server. Its name, type and path are set once in the
 * constructor, while the feature config and last-activity time stay settable. The constructor
 * picks one of two setups from runtimeUtil.AzureEnvironment, and both prefer a non-empty
 * "server.name" config value for ServerName. On App Service the name is otherwise built from
 * WEBSITE_OWNER_NAME and REGION_NAME, and only then falls back to the machine name.
 */
using System;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra
{
    public class NetCoreServerInfo : IRequestServerInfo
    {
        private ServerFeatureConfig _featureConfig;

        public event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated;

        #region IRequestServerInfo

        public string ServerType { get; private set; }

        public string ServerPath { get; private set; }

        public string ServerName { get; private set; }

        public DateTime ServerActivityLastUpdate { get; set; }

        public ServerFeatureConfig FeatureConfig
        {
            get => _featureConfig;
            // Raises FeatureConfigUpdated with the previous and new value on every assignment,
            // even when the value is unchanged or null.
            set
            {
                var lastValue = _featureConfig;
                _featureConfig = value;
                FeatureConfigUpdated?.Invoke(this, new FeatureConfigUpdatedArgs(lastValue, value));
            }
        }

        #endregion

        public NetCoreServerInfo(IConfiguration config, IRuntimeUtil runtimeUtil, IEnvironment environment,
            string serverPath)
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

        private void SetNetCoreServerInfoDefault(IConfiguration config, IEnvironment environment,
            string serverPath)
        {
            ServerName = GetCustomServerName(config) ?? environment.MachineName;
            ServerType = "dotnet-core";
            ServerPath = serverPath;
        }

        private void SetNetCoreServerInfoForAppService(IConfiguration config, IEnvironment environment)
        {
            // Each step returns null rather than empty, so the chain moves on to the next source.
            ServerName =
                GetCustomServerName(config) ??
                BuildDefaultAppServiceServerName(environment) ??
                environment.MachineName;
            ServerPath = "Azure Web App (.NET Core)";
            ServerType = "azurepaas";
        }

        /// <summary>
        /// Build the server name string for a .NET Apps Service server.
        /// Anything unexpected returns null.
        /// </summary>
        private string BuildDefaultAppServiceServerName(IEnvironment environment)
        {
            try
            {
                // REGION_NAME:         "West US"
                var owner = environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
                var region = environment.GetEnvironmentVariable("REGION_NAME");

                if (string.IsNullOrEmpty(owner))
                {
                    return null;
                }

                var headArray = owner.Split('+');
                // An owner value with no '+' or with more than one is rejected.
                if (headArray.Length != 2)
                {
                    return null;
                }

                // Example: owner "sub+rg-WestUSwebspace" gives tail "rg-WestUS", dash at index 2,
                // front "rg", and, with no REGION_NAME set, the result "rg - WestUS".
                var tail = headArray[1].Replace("webspace", "");

                var dashpos = tail.IndexOf("-", StringComparison.Ordinal);
                // A missing dash (-1), or one at index 0 or 1, means a front shorter than two
                // characters, so no name is built.
                if (dashpos <= 1)
                {
                    return null;
                }

                var front = tail.Substring(0, dashpos);
                if (string.IsNullOrEmpty(region))
                {
                    region = tail.Substring(dashpos + 1);
                }

                return $"{front} - {region}";
            }
            catch
            {
                // Any exception yields null, which lets the caller's chain fall back to the
                // machine name.
                return null;
            }
        }

        private static string GetCustomServerName(IConfiguration config)
        {
            var name = config.GetStringValue("server.name");
            return string.IsNullOrEmpty(name) ? null : name;
        }
    }
}
