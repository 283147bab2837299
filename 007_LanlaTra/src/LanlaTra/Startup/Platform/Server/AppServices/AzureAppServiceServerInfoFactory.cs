using DalteNo.Utilities;
using DalteNo.Utilities.ServerInfo;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Startup.Platform.Server.AppServices
{
    using Common.Configurations;
    using Common.Platform;

    /// <summary>
    /// Builds server info for Azure App Service hosts, always with the server type "azurepaas".
    /// </summary>
    public class AzureAppServiceServerInfoFactory : IServerInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IAzureAppServerNameProvider _azureAppServerNameProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureAppServiceServerInfoFactory" /> class.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="environmentWrap">The environment wrap.</param>
        public AzureAppServiceServerInfoFactory(IConfiguration config, IEnvironmentWrap environmentWrap, IAzureAppServerNameProvider azureAppServerNameProvider)
        {
            _config = config;
            _environmentWrap = environmentWrap;
            _azureAppServerNameProvider = azureAppServerNameProvider;
        }

        /// <summary>
        /// Creates this instance.
        /// </summary>
        public IRequestServerInfo Create()
        {
            var serverName = GetServerName();
            return new UnifiedServerInfo("azurepaas", GetServerPath(), serverName);
        }

        /// <summary>
        /// Returns the configured name, devops parameter value, common server name provider name or the machine name.
        /// </summary>
        private string GetServerName()
        {
            // Name precedence is the configured value, then the provider's name, then the machine
            // name; empty strings count as absent at every step.
            var serverName = _config.GetStringValue("server.name");

            // If it isn't the default value, just use it
            if (serverName != null
                && !string.IsNullOrEmpty(serverName)
                && serverName != _environmentWrap.MachineName)
            {
                return serverName;
            }

            // Check to see if we can get it from the dev ops parameters server name provider
            var devOpsServerName = _azureAppServerNameProvider.GetServerName();
            // An empty provider result falls through to the machine name, so this method never
            // returns the empty string unless the machine name is empty.
            if (devOpsServerName != null && !string.IsNullOrEmpty(devOpsServerName))
            {
                return devOpsServerName;
            }

            // Last resort, just use the machine name
            return _environmentWrap.MachineName;
        }

        /// <summary>
        /// Returns the configured path if valid, otherwise returns Azure Web App.
        /// </summary>
        private string GetServerPath()
        {
            var serverPath = _config.GetStringValue("server.path");
            // An empty configured path counts as unset and yields the fixed "Azure Web App" label.
            if (serverPath != null && !string.IsNullOrEmpty(serverPath))
            {
                return serverPath;
            }

            return "Azure Web App";
        }
    }
}
