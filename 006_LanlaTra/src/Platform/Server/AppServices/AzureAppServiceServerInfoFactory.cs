/*
 * Builds a UnifiedServerInfo of type azurepaas for Azure App Service hosts. The name is the
 * server.name setting when it differs from the machine name, then a name and region parsed from
 * WEBSITE_OWNER_NAME, then the machine name. The path is server.path when set, and a fixed label
 * otherwise.
 */
using DalteNo.Configurations;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Platform.Server.AppServices
{
    public class AzureAppServiceServerInfoFactory : IServerInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IEnvironmentWrap _environmentWrap;

        public AzureAppServiceServerInfoFactory(IConfiguration config, IEnvironmentWrap environmentWrap)
        {
            _config = config;
            _environmentWrap = environmentWrap;
        }

        public IRequestServerInfo Create()
        {
            string serverName = GetServerName();

            return new UnifiedServerInfo("azurepaas", GetServerPath(), serverName);
        }

        private string GetServerName()
        {
            string customServerName = _config.GetStringValue("server.name");
            // A configured name equal to the machine name counts as unset.
            if (customServerName != null && !string.IsNullOrEmpty(customServerName) && customServerName != _environmentWrap.MachineName)
            {
                return customServerName;
            }

            var ownerName = _environmentWrap.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            var regionName = _environmentWrap.GetEnvironmentVariable("REGION_NAME");
            if (ownerName != null && !string.IsNullOrEmpty(ownerName))
            {
                string[] webspaceNameNoColor = ownerName.Split('+');
                // Only an owner value with exactly one '+' is parsed. No '+' or several of them
                // leads to the machine name.
                if (webspaceNameNoColor.Length == 2)
                {
                    ownerName = webspaceNameNoColor[1].Replace("webspace", "");
                    int dash = ownerName.IndexOf("-", System.StringComparison.Ordinal);
                    if (dash > 1)
                    {
                        var name = ownerName.Substring(0, dash);
                        // An explicit REGION_NAME wins over the text after the first dash. For
                        // example, "myspace-West-US" with REGION_NAME unset gives "myspace -
                        // West-US".
                        if (string.IsNullOrEmpty(regionName))
                        {
                            regionName = ownerName.Substring(dash + 1);
                        }
                        return name + " - " + regionName;
                    }
                }
            }

            return _environmentWrap.MachineName;
        }

        private string GetServerPath()
        {
            string serverPath = _config.GetStringValue("server.path");
            if (serverPath != null && !string.IsNullOrEmpty(serverPath))
            {
                return serverPath;
            }

            // Used when server.path is null or empty.
            return "Azure Web App";
        }
    }
}
