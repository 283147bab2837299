/*
 * Builds the application identity an Azure web app reports with its requests, from agent config
 * keys, environment variables and the supplied AppInfo. The paths come straight from AppInfo, and
 * the version, group and tag values come from config. The name follows a chain: a configured
 * application.name wins; otherwise the platform site name, extended by the virtual path; otherwise
 * empty. Status, session and activity-time properties start at their defaults and are set later by
 * callers. ShouldBeAnalyzed is read from Status.
 */
using DalteNo.CommonConfig;
using DalteNo.Wrappers;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using System;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.Azure
{
    using Config = DalteNo.CommonConfig.Config;

    public class AzureApplicationInfo : IRequestApplicationInfo
    {
        public AzureApplicationInfo(Config config, IEnvironment environment, AppInfo appInfo)
        {
            // some of these members are set here and have public get-only, because we're inheriting
            // from an interface
            VirtualPath = appInfo.VirtualPath;
            PhysicalPath = appInfo.PhysicalPath;

            // Runs after VirtualPath is read because the fallback name can append the virtual
            // path.
            AppName = GetAppName(config, environment, appInfo.VirtualPath);

            VersionTag = config.GetStringValue("application.version");
            Group = config.GetStringValue("application.group");
            AppTags = config.GetStringValue("application.tags");
            LibraryTags = config.GetStringValue("inventory.tags");
            FindingTags = config.GetStringValue("assess.tags");
        }

        private static string GetAppName(Config config, IEnvironment environment, string virtualPath)
        {
            string appName = config.GetStringValue("application.name");
            if (!string.IsNullOrEmpty(appName)) return appName;

            string platformProvidedName = environment.GetEnvironmentVariable("WEBSITE_SITE_NAME");
            if (!string.IsNullOrEmpty(platformProvidedName))
            {
                // With WEBSITE_SITE_NAME "shop" and virtual path "/api", the result is "shop/api";
                // a path of "/" or one without a leading slash leaves "shop".
                if (!string.IsNullOrEmpty(virtualPath) && virtualPath != "/" && virtualPath.Length > 0 && virtualPath.StartsWith("/"))
                {
                    platformProvidedName += virtualPath;
                }
                return platformProvidedName;
            }

            // Reached only when neither config nor the environment supplies a name.
            return string.Empty;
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

        public bool ShouldBeAnalyzed
        {
            // True for only this one status; every other value, including the default, yields
            // false.
            get { return Status == ApplicationStatus.ShouldBeAnalyzed; }
        }

        public DateTime GetLastAssemblyFoundTime()
        {
            // No assembly tracking happens here, so callers always get DateTime.MinValue.
            return DateTime.MinValue;
        }

        public string SessionId { get; set; }

        public string SessionMetadata { get; set; }

        public string EndorsedSessionId { get; set; }

        public int ConfigVersion { get; private set; }

        public void IncrementConfigVersion()
        {
            // Starts at zero and rises by one on each call; it is never reset in this class.
            ConfigVersion++;
        }
    }
}
