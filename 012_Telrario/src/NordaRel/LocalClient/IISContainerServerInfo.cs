/*
 * Describes a server running in an IIS worker or IIS Express process. The constructor fixes the
 * name, the given executable path and a server type derived from that path, and only ConfigVersion
 * changes later, through IncrementConfigVersion. The type string feeds
 * IISContainerServerSupplementalData, which matches "iis-express" and the "iis" plus digits form
 * built here.
 */
using System;

using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.IO;
using DalteNo.TeamServer;
using DalteNo.Utilities;

namespace NordaRel.LocalClient {
    public class IISContainerServerInfo : IRequestServerInfo {
        public IISContainerServerInfo(Config config, IEnvironment environment, IRegistry registry, string serverPath) {
            ServerName = DetermineServerName(config, environment);
            ServerPath = serverPath;
            ServerType = DetermineServerTypeFromExePath(serverPath, registry);
        }

        private static string DetermineServerName(Config config, IEnvironment environment) {
            string configServerName = config.GetStringValue(
                "server.name",
                features: null,
                createAppSettings: null
            );
            // Same rule as for Azure: a configured name equal to the machine name is ignored.
            // Here, though, there is no further lookup before falling back to the machine name.
            if (!string.IsNullOrEmpty(configServerName) &&
                configServerName != environment.MachineName) {
                return configServerName;
            }
            return environment.MachineName;
        }

        private static string DetermineServerTypeFromExePath(string serverPath, IRegistry registry) {
            string serverType = "unknown";
            if (string.IsNullOrEmpty(serverPath)) {
                return serverType;
            }
            // The match is on the end of the path, so only the executable name matters. Any other
            // executable keeps "unknown".
            if (serverPath.EndsWith("iisexpress.exe")) {
                serverType = "iis-express";
            }
            else if (serverPath.EndsWith("w3wp.exe")) {
                int major;
                try {
                    // Convert.ToInt32 turns a missing (null) value into 0, while a non-numeric
                    // value throws and is caught below.
                    major = Convert.ToInt32(registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "MajorVersion", null));
                }
                catch (Exception e) {
                    Logging.LogWarning($"Could not get IIS version from registry.  Using default value 7. Error: {e}");
                    major = 7;
                }
                // Example: MajorVersion 10 gives "iis10"; 0 or a negative value gives "iis7".
                serverType = "iis" + (major > 0 ? major : 7);
            }
            return serverType;
        }

        public string ServerType { get; private set; }
        public string ServerPath { get; private set; }
        public string ServerName { get; private set; }
        public DateTime ServerActivityLastUpdate { get; set; }
        public ServerFeatureConfig FeatureConfig { get; set; }

        public int ConfigVersion { get; private set; }
        public void IncrementConfigVersion() {
            ConfigVersion++;
        }
    }
}
