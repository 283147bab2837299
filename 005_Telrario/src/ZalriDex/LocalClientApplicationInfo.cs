/*
 * Builds the application identity the agent reports. Paths are copied from AppInfo, the name is
 * chosen by GetAppName, and tags, group, code, version and metadata are read from config. Status,
 * settable by callers, then decides whether the application is analyzed. ConfigVersion counts
 * changes through IncrementConfigVersion.
 */
namespace ZalriDex
{
    using System;

    using DalteNo.CommonConfig;
    using DalteNo.SensorsMessages;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.Wrappers;
    using DalteNo.TeamServerMessages.AppCreate;

    public class LocalClientApplicationInfo : IRequestApplicationInfo
    {
        public LocalClientApplicationInfo(Config config, IEnvironment environment, AppInfo appInfo, Features features = null)
        {
            this.VirtualPath   = appInfo.VirtualPath;
            this.PhysicalPath  = appInfo.PhysicalPath;
            this.AppName       = GetAppName(config, appInfo, environment);
            // These lookups pass the optional features along; application.name and the two session
            // keys are read without them.
            this.VersionTag    = config.GetStringValue("application.version", features);
            this.Group         = config.GetStringValue("application.group", features);
            this.AppCode       = config.GetStringValue("application.code", features);
            this.AppTags       = config.GetStringValue("application.tags", features);
            this.LibraryTags   = config.GetStringValue("inventory.tags", features);
            this.FindingTags   = config.GetStringValue("assess.tags", features);
            this.Metadata      = config.GetStringValue("application.metadata", features);
            this.SessionId      = config.GetStringValue("application.session_id");
            this.SessionMetadata = config.GetStringValue("application.session_metadata");
        }

        /// <summary>
        /// Precedence: configured application.name, then the Azure site name, then the name already
        /// in AppInfo.
        /// </summary>
        private static string GetAppName(Config config, AppInfo appInfo, IEnvironment environment)
        {
            var configAppName = config.GetStringValue("application.name");
            if (!string.IsNullOrEmpty(configAppName))
            {
                return configAppName;
            }


            var azureAppName = environment.GetEnvironmentVariable("WEBSITE_SITE_NAME");
            if (!string.IsNullOrEmpty(azureAppName))
            {
                var virtualPath = appInfo.VirtualPath;
                // Example: site "shop" with virtual path "/api" gives "shop/api"; a root path "/",
                // an empty path or one not starting with "/" leaves "shop".
                if (!string.IsNullOrEmpty(virtualPath) && virtualPath != "/" && virtualPath.Length > 0 && virtualPath.StartsWith("/"))
                {
                    azureAppName = azureAppName + virtualPath;
                }
                return azureAppName;
            }

            // Reached only when neither config nor WEBSITE_SITE_NAME gives a non-empty name.
            return appInfo.AppName;
        }

        public string AppName { get; set; }

        public string VirtualPath { get; private set; }

        public string PhysicalPath { get; private set; }

        public string Group { get; private set; }

        public string AppCode { get; private set; }

        public string AppTags { get; private set; }

        public string LibraryTags { get; private set; }

        public string FindingTags { get; set; } 

        public string VersionTag { get; private set; }

        public string Metadata { get; private set; }

        public AppCreationSettings CreationSettings { get; set; }

        public DateTime AppActivityLastUpdate { get; set; }

        public DateTime AppActivityLastSent { get; set; }

        public ApplicationStatus Status { get; set; }

        /// <summary>
        /// Only applications with ShouldBeAnalyzed status are analyzed; any other status, including the
        /// default, disables analysis.
        /// </summary>
        public bool ShouldBeAnalyzed => Status == ApplicationStatus.ShouldBeAnalyzed;

        public string SessionId { get; set; }

        public string SessionMetadata { get; set; }

        /// <summary>
        /// Not set by the constructor, so it starts null.
        /// </summary>
        public string EndorsedSessionId { get; set; }

        /// <summary>
        /// Starts at zero and changes only through IncrementConfigVersion.
        /// </summary>
        public int ConfigVersion { get; private set; }

        public void IncrementConfigVersion()
        {
            this.ConfigVersion++;
        }
    }
}
