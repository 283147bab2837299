/*
 * Builds the server info for an Azure App Service host, with the type fixed as "azurepaas" and a
 * name and path picked by fallback chains. The name is the configured server.name unless it equals
 * the machine name, then the name provider's answer, then the machine name. The path is the
 * configured server.path or a fixed default.
 */
using DalteNo.Configurations;
using DalteNo.Platform;
using DalteNo.Wrappers;

namespace LanlaTra.Startup.Platform.Server.AppServices
{
    public class AzureAppServiceServerInfoFactory : IServerInfoFactory
    {
        public AzureAppServiceServerInfoFactory(
            DalteNo.Configurations.IConfiguration config,
            IEnvironmentWrap environmentWrap,
            IAzureAppServerNameProvider azureAppServerNameProvider)
        {
            _config = config;
            _environmentWrap = environmentWrap;
            _azureAppServerNameProvider = azureAppServerNameProvider;
        }

        public Telrario.TeamServer.Interfaces.IRequestServerInfo Create()
        {
            var serverName = GetServerName();
            return new UnifiedServerInfo("azurepaas", GetServerPath(), serverName);
        }

        private string GetServerName()
        {
            var name = _config.GetStringValue("server.name");

            // A null or empty setting falls through to the provider. A setting equal to the
            // machine name also counts as unset, so server.name "web01" on machine "web01" falls
            // through too.
            if (name != null && !string.IsNullOrEmpty(name))
            {
                // only use the configured name if it differs from the machine name
                if (name != _environmentWrap.MachineName)
                {
                    return name;
                }
            }

            // try to get a name from the azure server name provider
            var resultName = _azureAppServerNameProvider.GetServerName();
            // The provider's name is used only when it is non-empty; otherwise the machine name is
            // the last resort.
            if (resultName != null && !string.IsNullOrEmpty(resultName))
            {
                return resultName;
            }

            return _environmentWrap.MachineName;
        }

        private string GetServerPath()
        {
            var result = _config.GetStringValue("server.path");

            if (result != null && !string.IsNullOrEmpty(result))
            {
                return result;
            }

            // This default is used whenever server.path is missing or empty.
            return "Azure Web App";
        }

        private readonly DalteNo.Configurations.IConfiguration _config;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IAzureAppServerNameProvider _azureAppServerNameProvider;
    }
}
