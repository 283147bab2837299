/*
 * Server description whose type, path and name are fixed at construction, while the activity
 * timestamp and the feature configuration stay mutable.
 */
using System;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Platform.Server
{
    public class UnifiedServerInfo : IRequestServerInfo
    {
        private ServerFeatureConfig _featureConfig;

        public string ServerType { get; }

        public string ServerPath { get; }

        public string ServerName { get; }

        public DateTime ServerActivityLastUpdate { get; set; }

        public ServerFeatureConfig FeatureConfig
        {
            get => _featureConfig;
            // Saves the old configuration first, so FeatureConfigUpdated subscribers receive both
            // values; it fires on every assignment, including null or unchanged ones.
            set
            {
                var current = _featureConfig;
                _featureConfig = value;
                FeatureConfigUpdated?.Invoke(this, new FeatureConfigUpdatedArgs(current, value));
            }
        }
        
        public event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated;

        public UnifiedServerInfo(string serverType, string serverPath, string serverName)
        {
            ServerType = serverType;
            ServerPath = serverPath;
            ServerName = serverName;
        }
    }
}
