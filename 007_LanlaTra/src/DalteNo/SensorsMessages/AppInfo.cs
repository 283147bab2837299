/*
 * Gathers identifying details of the hosting web application (server, virtual and physical paths,
 * site name, app domain name) and derives two names from them. The StartupContext constructor
 * fills the six-argument constructor from the context and the current AppDomain's friendly name.
 * RealAppName comes from the virtual path or, failing that, the app domain name. AppName prefers
 * the configured "application.name", then RealAppName, then SiteName. The parameterless
 * constructor is marked obsolete as an error, so callers cannot compile against it.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Logs;

namespace DalteNo.SensorsMessages {

    public class AppInfo {
        public string ServerPath { get; set; }
        public string VirtualPath { get; set; }
        public string PhysicalPath { get; set; }
        public string SiteName { get; set; }
        public string AppDomainName { get; set; }
        /// <summary>
        /// the AppDomain name or the virtual path
        /// </summary>
        public string RealAppName { get; set; }
        public string AppName { get; set; }
        public string FrameworkVersion { get; set; }
        public TelrarioWebConfigValues WebConfigOverrides { get; set; }

        [Obsolete("AppInfo(Config config, ...) instead.", true)]
        public AppInfo() {
        }

        public AppInfo(IConfiguration config, StartupContext startupContext) : this(config, startupContext.ServerExecutablePath,
            startupContext.VirtualRootPath,
            startupContext.WebRootPath, startupContext.ApplicationName, AppDomain.CurrentDomain.FriendlyName)
        {

        }

        public AppInfo(IConfiguration config, string serverPath, string virtualPath, string physicalPath, string siteName, string appDomainName) 
        {
            ServerPath = serverPath;
            VirtualPath = virtualPath;
            PhysicalPath = physicalPath;
            SiteName = siteName;
            AppDomainName = appDomainName;

            // TrimStart removes every leading slash, so "/shop/api" becomes "shop/api" and "/"
            // becomes an empty string. A null or empty virtual path uses AppDomainName instead.
            RealAppName = string.IsNullOrEmpty(virtualPath) ? AppDomainName : virtualPath.TrimStart('/');

            // A null config or a missing key falls back to RealAppName. A key set to an empty
            // string stays empty here, and DetermineApplicationName then skips it.
            var configAppName = config?.GetStringValue("application.name");
            if (configAppName == null)
            {
                configAppName = RealAppName;
            }

            // This must run after RealAppName and SiteName are assigned, because
            // DetermineApplicationName reads both.
            AppName = DetermineApplicationName(configAppName);

            FrameworkVersion = Environment.Version.ToString();

            Logging.LogVerbose($"Initialized AppInfo with AppName: {AppName}");
        }

        /// <summary>
        /// Returns the first non-empty value of configAppName, RealAppName and SiteName. For
        /// example, with an empty config value and virtual path "/", both are empty and the site
        /// name wins.
        /// </summary>
        private string DetermineApplicationName(string configAppName)
        {
            if (!string.IsNullOrEmpty(configAppName))
            {
                return configAppName;
            }

            if (!string.IsNullOrEmpty(RealAppName))
            {
                return RealAppName;
            }

            return SiteName;
        }
    }
}
