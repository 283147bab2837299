using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra
{
    /// <summary>
    /// The Server object that IIS (and any other web framework modules) should use.
    /// Provides server details about the hosting process. 
    /// </summary>
    public class IISContainerServerInfo : IRequestServerInfo
    {
        /// <summary>
        /// All three server properties are fixed at construction; only FeatureConfig and
        /// ServerActivityLastUpdate change later.
        /// </summary>
        public IISContainerServerInfo(IConfiguration config, IEnvironment environment, IRegistry registry,
            string serverPath)
        {
            ServerName = DetermineServerName(config, environment);
            ServerType = DetermineServerTypeFromExePath(serverPath, registry);
            ServerPath = serverPath;
        }

        private static string DetermineServerName(IConfiguration config, IEnvironment environment)
        {
            var serverName = config.GetStringValue("server.name");
            // A blank setting, or one equal to the machine name, falls back to the environment's
            // machine name.
            if (string.IsNullOrEmpty(serverName) || serverName == environment.MachineName) return environment.MachineName;
            return serverName;
        }

        /// <summary>
        /// This isn't great, and may be subject to change, but we can use the exe to determine the server type and version.
        /// If we did this in the pre-callback using HttpContext, we could use the <see cref="HttpApplication.Request"/>.
        /// <see cref="HttpRequest.ServerVariables"/> ["SERVER_SOFTWARE"] string.
        /// </summary>
        private static string DetermineServerTypeFromExePath(string serverPath, IRegistry registry)
        {
            // Matching is case-sensitive on the path suffix, so "W3WP.EXE" yields "unknown".
            if (string.IsNullOrEmpty(serverPath)) return "unknown";
            if (serverPath.EndsWith("iisexpress.exe")) return "iis-express";
            if (!serverPath.EndsWith("w3wp.exe")) return "unknown";
            int version;
            try
            {
                // A missing registry value converts to 0 through Convert.ToInt32(null) and then
                // becomes 7 below; a non-numeric value throws and lands in the catch.
                version = Convert.ToInt32(registry
                    .GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\InetStp", "MajorVersion", null));
            }
            catch (Exception ex)
            {
                Logging.LogWarning($"Could not get IIS version from registry.  Using default value 7. Error: {ex}");
                version = 7;
            }

            // A MajorVersion of 10 gives "iis10"; zero or negative gives "iis7".
            return "iis" + (version > 0 ? version : 7);
        }

        public string ServerType { get; private set; }
        public string ServerPath { get; private set; }
        public string ServerName { get; private set; }
        public DateTime ServerActivityLastUpdate { get; set; }
        public event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated;

        public ServerFeatureConfig FeatureConfig
        {
            get { return _featureConfig; }
            set
            {
                // The previous value is captured so handlers receive both old and new configs,
                // with old null on the first assignment; the event fires on every set, even an
                // unchanged value.
                var changed = _featureConfig;
                _featureConfig = value;
                FeatureConfigUpdated?.Invoke(this, new FeatureConfigUpdatedArgs(changed, value));
            }
        }

        private ServerFeatureConfig _featureConfig;
    }
}
