namespace LanlaTra.Startup.Platform.Server
{
    using System;
    using DalteNo.TeamServerMessages;
    using Telrario.TeamServer.Interfaces;

    /// <inheritdoc />
    public class UnifiedServerInfo : IRequestServerInfo
    {
        private ServerFeatureConfig _featureConfig;

        /// <inheritdoc />
        public event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated;

        /// <inheritdoc />
        public string ServerType { get; }

        /// <inheritdoc />
        public string ServerPath { get; }

        /// <inheritdoc />
        public string ServerName { get; }

        /// <inheritdoc />
        public DateTime ServerActivityLastUpdate { get; set; }

        /// <inheritdoc />
        public ServerFeatureConfig FeatureConfig
        {
            get => _featureConfig;
            set
            {
                // The old value is captured before assignment so that handlers receive both
                // values. The event is raised on every set, even when the value is unchanged.
                var oldFeatureConfig = _featureConfig;
                _featureConfig = value;
                FeatureConfigUpdated?.Invoke(this, new FeatureConfigUpdatedArgs(oldFeatureConfig, value));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnifiedServerInfo" /> class.
        /// </summary>
        /// <param name="serverType">Type of the hosting server, e.g. owin, dotnet-core or an IIS variant.</param>
        /// <param name="serverPath">Path of the system that executed this runtime.</param>
        /// <param name="serverName">Name used to label this server instance in Teamserver.</param>
        public UnifiedServerInfo(string serverType, string serverPath, string serverName)
        {
            // All three values are fixed at construction; only the feature config and the activity
            // timestamp change later.
            ServerType = serverType;
            ServerPath = serverPath;
            ServerName = serverName;
        }
    }
}
