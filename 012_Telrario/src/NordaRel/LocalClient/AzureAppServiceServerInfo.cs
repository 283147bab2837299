/*
 * Works out the server identity reported for an Azure App Service host: a fixed type "azurepaas"
 * and path, a name chosen once in the constructor, and a config version counter. The name comes
 * from the "server.name" setting when it is set and differs from the machine name. Otherwise it is
 * parsed from the WEBSITE_OWNER_NAME variable, with REGION_NAME preferred for the region part, and
 * it falls back to the machine name.
 */
using System;

using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.IO;
using DalteNo.TeamServer;

namespace NordaRel.LocalClient {
    public class AzureAppServiceServerInfo : IRequestServerInfo {
        public AzureAppServiceServerInfo(Config config, IEnvironment environment) {
            SetServerName(config, environment);
        }

        private void SetServerName(Config config, IEnvironment environment) {
            string configServerName = config.GetStringValue(
                "server.name",
                features: null,
                createAppSettings: null
            );
            // A configured name equal to the machine name is treated like no name, so the Azure
            // variables are still tried.
            if (!string.IsNullOrEmpty(configServerName) &&
                configServerName != environment.MachineName) {
                ServerName = configServerName;
                return;
            }

            string webOwner = environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            string regionName = environment.GetEnvironmentVariable("REGION_NAME");
            try {
                if (!string.IsNullOrEmpty(webOwner)) {
                    // Example: "x+grp-West" splits into "x" and "grp-West"; with no REGION_NAME
                    // set this yields "grp - West". Any part count other than two falls through to
                    // the machine name.
                    string[] owner = webOwner.Split(new[] { '+' });
                    if (owner.Length == 2) {
                        webOwner = owner[1].Replace("webspace", "");
                        int dash = webOwner.IndexOf("-");
                        // A dash at index 0 or 1 is rejected, so the name part has at least two
                        // characters.
                        if (dash > 1) {
                            string serverName = webOwner.Substring(0, dash);
                            if (string.IsNullOrEmpty(regionName)) {
                                regionName = webOwner.Substring(dash + 1);
                            }
                            ServerName = serverName + " - " + regionName;
                            return;
                        }
                    }
                }
            }
            catch (Exception) {
                // Ignore any errors parsing the server name, defaulting to machine name
                ServerName = environment.MachineName;
            }
            ServerName = environment.MachineName;
        }

        public string ServerType { get {  return "azurepaas";  } }
        public string ServerPath { get {  return "Azure Web App"; } }
        public string ServerName { get; private set; }
        public DateTime ServerActivityLastUpdate { get; set; }
        public ServerFeatureConfig FeatureConfig { get; set; }

        public int ConfigVersion { get; private set; }
        public void IncrementConfigVersion() {
            ConfigVersion++;
        }
    }
}
