/*
 * Holds the application identity reported for the local client: paths copied from AppInfo, a
 * resolved name, and version, group, tag and metadata strings read from config. Status, timing
 * fields and creation settings are left for callers to set. ShouldBeAnalyzed depends only on
 * Status, and ConfigVersion changes only through IncrementConfigVersion.
 */
using DalteNo.CommonConfig;
using DalteNo.IO;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using System;

namespace NordaRel.LocalClient {
    public class LocalClientApplicationInfo : IRequestApplicationInfo {
        /// <summary>
        /// Initializes a new instance of the <see cref="LocalClientApplicationInfo" /> class.
        /// </summary>
        /// <param name="config">The config.</param>
        /// <param name="environment">The environment.</param>
        /// <param name="appInfo">The app information.</param>
        /// <param name="features">The features.</param>
        public LocalClientApplicationInfo(Config config, IEnvironment environment, AppInfo appInfo,
                                          Features features = null) {
            VirtualPath = appInfo.VirtualPath;
            PhysicalPath = appInfo.PhysicalPath;
            // The name lookup passes null features, while the settings read below pass the
            // features argument.
            AppName = GetAppName(config, environment, appInfo.VirtualPath);
            VersionTag = config.GetStringValue("application.version", features, null);
            Group = config.GetStringValue("application.group", features, null);
            AppTags = config.GetStringValue("application.tags", features, null);
            LibraryTags = config.GetStringValue("inventory.tags", features, null);
            FindingTags = config.GetStringValue("assess.tags", features, null);
            Metadata = config.GetStringValue("application.metadata", features, null);
        }

        /// <summary>
        /// Resolves the name in order: the "application.name" setting, then WEBSITE_SITE_NAME with
        /// the virtual path appended, and otherwise an empty string.
        /// </summary>
        private static string GetAppName(Config config, IEnvironment environment, string virtualPath) {
            string configAppName = config.GetStringValue("application.name", null, null);
            if (!string.IsNullOrEmpty(configAppName)) {
                return configAppName;
            }

            string appSvcSiteName = environment.GetEnvironmentVariable("WEBSITE_SITE_NAME");
            if (!string.IsNullOrEmpty(appSvcSiteName)) {
                // Check for empty and root paths
                if (!string.IsNullOrEmpty(virtualPath) && virtualPath != "/" && virtualPath.Length > 0 && virtualPath.StartsWith("/")) {
                    appSvcSiteName += virtualPath;
                }

                return appSvcSiteName;
            }

            return string.Empty;
        }

        public string AppName { get; set; }
        public string VirtualPath { get; private set; }
        public string PhysicalPath { get; private set; }
        public string Group { get; private set; }
        public string AppTags { get; private set; }
        public string LibraryTags { get; private set; }
        public string FindingTags { get; set; }
        public string VersionTag { get; private set; }
        public string Metadata { get; private set; }
        public AppCreationSettings CreationSettings { get; set; }
        public DateTime AppActivityLastUpdate { get; set; }
        public DateTime AppActivityLastSent { get; set; }
        public ApplicationStatus Status { get; set; }

        public bool ShouldBeAnalyzed {
            // Only an Online status makes the application eligible for analysis.
            get { return Status == ApplicationStatus.Online; }
        }

        public DateTime GetLastAssemblyFoundTime() {
            // Always returns DateTime.MinValue, because no assembly discovery time is tracked
            // here.
            return DateTime.MinValue;
        }

        public int ConfigVersion { get; private set; }
        public void IncrementConfigVersion() {
            ConfigVersion++;
        }
    }
}
