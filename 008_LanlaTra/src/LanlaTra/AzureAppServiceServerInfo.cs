using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using System;

namespace LanlaTra
{
    /// <summary>
    /// Server identity for an app hosted in Azure App Service. Type and path are fixed strings;
    /// only the name is computed, once, in the constructor.
    /// </summary>
    public class AzureAppServiceServerInfo : IRequestServerInfo
    {
        private ServerFeatureConfig _featureConfig;

        /// <summary>
        /// Event that signals that the server's latest feature configuration from Teamserver was just updated.
        /// The args contain the old & new configurations.  This may be subscribed to.
        /// </summary>
        public event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated;

        /// <summary>
        /// The server's latest feature configuration.  Setting it raises FeatureConfigUpdated.
        /// </summary>
        public ServerFeatureConfig FeatureConfig {
            get {
                return _featureConfig;
            }
            set {
                ServerFeatureConfig oldConfig = _featureConfig;
                _featureConfig = value;
                // Raised on every assignment, even when the new value equals the old one or is
                // null. The first assignment passes a null old configuration unless one was set
                // before.
                FeatureConfigUpdated?.Invoke(this, new FeatureConfigUpdatedArgs(oldConfig, value));
            }
        }

        /// <summary>
        /// The type or flavor of the server, i.e. iisX, iis-express, tomcat7, wildfly, etc.
        /// </summary>
        public string ServerType {
            get {
                return "azurepaas";
            }
        }

        /// <summary>
        /// The path (exe path for IIS, CATALINA_HOME for Java, etc.) of the server.
        /// </summary>
        public string ServerPath {
            get {
                return "Azure Web App";
            }
        }

        /// <summary>
        /// The friendly name of this server as defined in Teamserver.server.name.  Corresponds to the server's "Display Name" in TeamServer.
        /// </summary>
        public string ServerName { get; private set; }

        /// <summary>
        /// Last time this server had activity.
        /// </summary>
        public DateTime ServerActivityLastUpdate { get; set; }

        /// <summary>
        /// Instantiate and populate key server properties.
        /// </summary>
        /// <param name="config">The local configuration.</param>
        /// <param name="environment">The environment the server is running in.</param>
        public AzureAppServiceServerInfo(IConfiguration config, IEnvironment environment)
        {
            SetServerName(config, environment);
        }

        /// <summary>
        /// Populates the server's name field based on the following priority:
        /// 1) Config setting 'server.name', if that value is non-null and not just the machine name
        /// 2) Azure environment variables:  WEBSITE_OWNER_NAME is the unique 'mysubscriptionid+hosting-planwebspace', REGION_NAME is the Azure region identifier for the host
        /// 3) Environment machine name
        /// </summary>
        /// <param name="config">The configuration</param>
        /// <param name="environment">The environment</param>
        private void SetServerName(IConfiguration config, IEnvironment environment) {
            String siteName = "";
            int dashPosToStrip = 0;

            string configVal = config.GetStringValue("server.name");
            // A configured name equal to the machine name counts as unset, so the Azure-derived
            // name below can replace it.
            if (!(string.IsNullOrEmpty(configVal) || configVal == environment.MachineName)) {
                ServerName = configVal;
                return;
            }

            //Get the website owner's name
            String ownerName = environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            //Get the region for the host
            String hostRegion = environment.GetEnvironmentVariable("REGION_NAME");
            try
            {
                if (!string.IsNullOrEmpty(ownerName)) {
                    // Only the form "x+y" is parsed. No '+', or more than one, falls through to
                    // the machine name.
                    string[] ownerNameSplit = ownerName.Split('+');
                    if (ownerNameSplit.Length == 2)
                    {
                        // Strip off the "webspace" from the end of the owner name
                        ownerName = ownerNameSplit[1].Replace("webspace", "");
                        //Get the dash position to strip
                        dashPosToStrip = ownerName.IndexOf("-", StringComparison.Ordinal);
                        // Requires at least two characters before the first dash. For
                        // "mysite-eastuswebspace", "webspace" is removed to give "mysite-eastus",
                        // the dash is at index 6, and the site name is "mysite".
                        if (dashPosToStrip > 1)
                        {
                            //Get the site name from the owner name
                            siteName = ownerName.Substring(0, dashPosToStrip);
                            // REGION_NAME takes precedence. The text after the first dash
                            // ("eastus" in the example) is used only when that variable is missing
                            // or empty.
                            if (string.IsNullOrEmpty(hostRegion))
                            {
                                //If we didn't get one from the environment, take the region from the owner name
                                hostRegion = ownerName.Substring(dashPosToStrip + 1);
                            }
                            // For example, "mysite - eastus". Nothing checks that the region part
                            // is non-empty, so "mysite-webspace" gives "mysite - ".
                            ServerName = siteName + " - " + hostRegion;
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while parsing falls back to the machine name, the same as when the
                // owner name cannot be parsed.
                ServerName = environment.MachineName;
                return;
            }
            ServerName = environment.MachineName;
        }
    }
}
