using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using System;

namespace LanlaTra
{
    /// <summary>
    /// Server identity for a site hosted by IIS or IIS Express. All values are fixed in the
    /// constructor except FeatureConfig and the activity time.
    /// </summary>
    public class IISContainerServerInfo : IRequestServerInfo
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
                // Raised on every assignment, whether or not the value changed. The old
                // configuration is null before the first assignment.
                FeatureConfigUpdated?.Invoke(this, new FeatureConfigUpdatedArgs(oldConfig, value));
            }
        }

        /// <summary>
        /// IIS "Container" version.  Populated based on the w3wp / iisexpress exe path.
        ///
        /// For full IIS w3wp apps, populated as "iisX", where X is the value of the
        /// HKLM\SOFTWARE\Microsoft\InetStp\ MajorVersion registry value.
        ///
        /// For iisexpress apps, "iis-express", and "unknown" for anything else.
        /// Defaults to "iis7" if the version is not found.
        /// </summary>
        public string ServerType { get; private set; }

        /// <summary>
        /// The path of the process running IIS.
        /// </summary>
        public string ServerPath { get; private set; }

        /// <summary>
        /// The friendly name of this server as defined in Teamserver.server.name.  Corresponds to the server's "Display Name" in TeamServer.
        /// Defaults to machine name if not set in the server.
        /// </summary>
        public string ServerName { get; private set; }

        /// <summary>
        /// Last time this IIS had activity.
        /// </summary>
        public DateTime ServerActivityLastUpdate { get; set; }

        /// <summary>
        /// Attempt to decorate knowns but will not assess.
        /// </summary>
        public IISContainerServerInfo(IConfiguration config, IEnvironment environment, IRegistry registry, string serverPath) {
            ServerName = DetermineServerName(config, environment);
            ServerPath = serverPath;
            // The server type is derived from the executable name, so a null or empty path reports
            // "unknown".
            ServerType = DetermineServerTypeFromExePath(serverPath, registry);
        }

        private static string DetermineServerName(IConfiguration config, IEnvironment environment)
        {
            string configVal = config.GetStringValue("server.name");
            // A configured name equal to the machine name is treated the same as an unset one.
            if (!(string.IsNullOrEmpty(configVal) || configVal == environment.MachineName))
            {
                return configVal;
            }

            return environment.MachineName;
        }

        private static string DetermineServerTypeFromExePath(string serverPath, IRegistry registry)
        {
            if (string.IsNullOrEmpty(serverPath))
            {
                return "unknown";
            }


            // The comparison is case-sensitive and culture-sensitive, so "W3WP.EXE" gives
            // "unknown".
            if (serverPath.EndsWith(@"iisexpress.exe"))
            {
                return "iis-express";
            }
            if (!serverPath.EndsWith(@"w3wp.exe"))
            {
                return "unknown";
            }

            // Default to "IIS-7"
            int iisVersion;
            try
            {
                // A missing value (null) converts to 0, and 0 is replaced by 7 below. A
                // non-numeric value throws and is caught.
                iisVersion =
                    Convert.ToInt32(registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "MajorVersion",
                        null));
            }
            catch (Exception e)
            {
                Logging.LogWarning("Could not get IIS version from registry.  Using default value 7. Error: " + e);
                iisVersion = 7;
            }

            // Zero or negative values fall back to "iis7", so the result always matches the "iis"
            // + digits pattern that the supplemental data code checks.
            return "iis" + (iisVersion > 0 ? iisVersion : 7);
        }
    }
}
