/*
 * Describes the server for an Azure App Service host, with a fixed type and path and a name worked
 * out once at construction. The name comes from the server.name setting, then from the
 * WEBSITE_OWNER_NAME and REGION_NAME environment variables, and last from the machine name.
 * Setting FeatureConfig raises FeatureConfigUpdated with the old and new values.
 */
using System;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Platform.Server.AppServices
{
    [Obsolete("Consider using the UnifiedServerInfo type.")]
    public class AzureAppServiceServerInfo : IRequestServerInfo
    {
        public event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated;

        public string ServerType => "azurepaas";

        public string ServerPath => "Azure Web App";

        public string ServerName { get; private set; }

        public DateTime ServerActivityLastUpdate { get; set; }

        private ServerFeatureConfig _featureConfig;

        public AzureAppServiceServerInfo(IConfiguration config, IEnvironmentWrap environmentWrap)
        {
            SetServerName(config, environmentWrap);
        }

        private void SetServerName(IConfiguration config, IEnvironmentWrap environmentWrap)
        {
            var customServerName = config.GetStringValue("server.name");
            // A configured name equal to the machine name counts as unset, so the name derived
            // from Azure is tried instead.
            if (!string.IsNullOrEmpty(customServerName) &&
                customServerName != environmentWrap.MachineName)
            {
                ServerName = customServerName;
                return;
            }

            var ownerName = environmentWrap.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            var regionName = environmentWrap.GetEnvironmentVariable("REGION_NAME");

            try
            {
                if (!string.IsNullOrEmpty(ownerName))
                {
                    // Example: owner value "abc+myspace-WestUSwebspace" splits into two parts.
                    // Removing "webspace" gives "myspace-WestUS", the dash is at index 7, and with
                    // REGION_NAME unset the name becomes "myspace - WestUS".
                    var webspaceNameNoColor = ownerName.Split('+');
                    if (webspaceNameNoColor.Length == 2)
                    {
                        ownerName = webspaceNameNoColor[1].Replace("webspace", "");
                        var dash = ownerName.IndexOf("-", StringComparison.Ordinal);
                        // A missing dash, or one at index 0 or 1, falls through to the machine
                        // name, so the parsed name is always at least two characters.
                        if (dash > 1)
                        {
                            var name = ownerName.Substring(0, dash);
                            if (string.IsNullOrEmpty(regionName))
                            {
                                regionName = ownerName.Substring(dash + 1);
                            }

                            ServerName = name + " - " + regionName;
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception while parsing leads to the same machine-name fallback as a failed
                // parse.
                ServerName = environmentWrap.MachineName;
                return;
            }

            ServerName = environmentWrap.MachineName;
        }

        public ServerFeatureConfig FeatureConfig
        {
            get => _featureConfig;
            set
            {
                var retval = _featureConfig;
                _featureConfig = value;
                // The event carries the previous value first and then the new one. It fires on
                // every set, even when the value is unchanged.
                FeatureConfigUpdated?.Invoke(this, new FeatureConfigUpdatedArgs(retval, value));
            }
        }
    }
}
