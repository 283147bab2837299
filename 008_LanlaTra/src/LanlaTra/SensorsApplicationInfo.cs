/*
 * Gathers the identity, tagging and session settings of one application for the team server,
 * reading most values from configuration keys when constructed and the virtual and physical paths
 * from the given AppInfo. The display name is picked by precedence: a configured name, then the
 * hosting site-name variable joined with the virtual path, then the name AppInfo reports.
 * Replacing the creation settings raises an event that carries both the old and new values.
 */
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using System;

namespace LanlaTra
{
    public class SensorsApplicationInfo : IRequestApplicationInfo
    {
        public SensorsApplicationInfo(IConfiguration config, IEnvironment environment, AppInfo appInfo)
        {
            VirtualPath = appInfo.VirtualPath;
            Group = config.GetStringValue("application.group");
            AppCode = config.GetStringValue("application.code");
            // The name is resolved once here; AppName stays publicly settable afterwards.
            AppName = GetAppName(config, appInfo, environment);

            AppTags = config.GetStringValue("application.tags");
            LibraryTags = config.GetStringValue("inventory.tags");
            Metadata = config.GetStringValue("application.metadata");
            FindingTags = config.GetStringValue("assess.tags");
            VersionTag = config.GetStringValue("application.version");
            SessionMetadata = config.GetStringValue("application.session_metadata");
            SessionId = config.GetStringValue("application.session_id");

            PhysicalPath = appInfo.PhysicalPath;
        }

        private static string GetAppName(IConfiguration config, AppInfo appInfo, IEnvironment environment)
        {
            var preFrameworkAppName = config.GetStringValue("application.name");
            // if application name is directly set, do not attempt to override it
            if (!string.IsNullOrEmpty(preFrameworkAppName))
            {
                return preFrameworkAppName;
            }

            // Only reached when application.name is null or empty.
            var useAzureAppName = environment.GetEnvironmentVariable("WEBSITE_SITE_NAME");
            if (!string.IsNullOrEmpty(useAzureAppName))
            {
                var suffix = appInfo.VirtualPath;
                // For example, site name "shop" with virtual path "/api" gives "shop/api", while
                // "/" or an empty path leaves "shop". A path without a leading slash such as "api"
                // is not appended.
                if (!string.IsNullOrEmpty(suffix) && suffix != "/" && suffix.Length > 0)
                {
                    if (suffix.StartsWith("/"))
                    {
                        useAzureAppName += suffix;
                    }
                }
                return useAzureAppName;
            }

            // Used when neither the configured name nor the site-name variable has a value.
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

        public event EventHandler<CreationSettingsUpdatedArgs> CreationSettingsUpdated;

        private AppCreationSettings _creationSettings;

        public AppCreationSettings CreationSettings
        {
            get { return _creationSettings; }
            set
            {
                // The old value is captured before it is overwritten so subscribers receive both.
                // The event fires on every assignment, even when the same value is set again.
                var previousValue = _creationSettings;
                _creationSettings = value;
                // Copying the delegate to a local keeps it from turning null between the null
                // check and the call if a handler unsubscribes meanwhile.
                var handler = CreationSettingsUpdated;
                handler?.Invoke(previousValue, new CreationSettingsUpdatedArgs(previousValue, value));
            }
        }

        public DateTime AppActivityLastUpdate { get; set; }

        public DateTime AppActivityLastSent { get; set; }

        public ApplicationStatus Status { get; set; }

        /// <summary>
        /// True only for that one status; any other Status value gives false.
        /// </summary>
        public bool ShouldBeAnalyzed
        {
            get
            {
                return Status == ApplicationStatus.ShouldBeAnalyzed;
            }
        }

        public string SessionId { get; set; }

        public string SessionMetadata { get; set; }

        public string EndorsedSessionId { get; set; }
    }
}
