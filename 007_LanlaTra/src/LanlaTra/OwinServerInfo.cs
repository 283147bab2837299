/*
 * Describes an OWIN host for the team server. ServerType is fixed to "owin", ServerName comes from
 * a non-empty "server.name" config value or else the machine name, and ServerPath is taken as
 * passed. These three are set only in the constructor, while FeatureConfig can be reassigned and
 * notifies listeners.
 */
using System;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra
{
    public class OwinServerInfo : IRequestServerInfo
    {
        private ServerFeatureConfig _featureConfig;

        public event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated;

        #region IRequestServerInfo

        public string ServerType { get; }

        public string ServerPath { get; }

        public string ServerName { get; }

        public DateTime ServerActivityLastUpdate { get; set; }

        public ServerFeatureConfig FeatureConfig
        {
            get => _featureConfig;
            set
            {
                var lastValue = _featureConfig;
                _featureConfig = value;
                // Fires on each assignment with the old and new values, even when they are equal.
                FeatureConfigUpdated?.Invoke(this, new FeatureConfigUpdatedArgs(lastValue, value));
            }
        }

        #endregion

        public OwinServerInfo(IConfiguration config, IEnvironment environment, string serverPath)
        {
            ServerName = GetCustomServerName(config) ?? environment.MachineName;
            ServerType = "owin";
            ServerPath = serverPath;
        }

        private static string GetCustomServerName(IConfiguration config)
        {
            var name = config.GetStringValue("server.name");
            return string.IsNullOrEmpty(name) ? null : name;
        }
    }
}
