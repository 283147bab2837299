/*
 * Describes one application for request handling, filling most fields once at construction from
 * configuration keys and the host's AppInfo. The app name is chosen in order of precedence: an
 * explicit configuration value, then the WEBSITE_SITE_NAME environment variable joined with the
 * virtual path, then the name in AppInfo. Status, activity times, session ids and creation
 * settings are set later by callers. Replacing the creation settings raises an event that carries
 * both the old and the new value.
 */
using System;
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra
{
    public class SensorsApplicationInfo : IRequestApplicationInfo
    {
        public SensorsApplicationInfo(IConfiguration config, IEnvironment environment, AppInfo appInfo)
        {
            VirtualPath = appInfo.VirtualPath;
            PhysicalPath = appInfo.PhysicalPath;
            Group = config.GetStringValue("application.group");
            AppCode = config.GetStringValue("application.code");
            // The name is resolved before the remaining fields, but it reads only config, appInfo
            // and the environment, so the order of these assignments does not matter.
            AppName = GetAppName(config, appInfo, environment);
            FindingTags = config.GetStringValue("assess.tags");
            AppTags = config.GetStringValue("application.tags");
            LibraryTags = config.GetStringValue("inventory.tags");
            VersionTag = config.GetStringValue("application.version");
            Metadata = config.GetStringValue("application.metadata");
            SessionMetadata = config.GetStringValue("application.session_metadata");
            SessionId = config.GetStringValue("application.session_id");
        }

        /// <summary>
        /// Example: with application.name unset, WEBSITE_SITE_NAME "shop" and VirtualPath "/api",
        /// the result is "shop/api"; with VirtualPath "/" or empty, it is just "shop".
        /// </summary>
        private static string GetAppName(IConfiguration config, AppInfo appInfo, IEnvironment environment)
        {
            var nameFromConfig = config.GetStringValue("application.name");
            if (!string.IsNullOrEmpty(nameFromConfig))
            {
                return nameFromConfig;
            }
            
            // this is automatically set for Azure Web Apps
            var websiteName = environment.GetEnvironmentVariable("WEBSITE_SITE_NAME");
            if (!string.IsNullOrEmpty(websiteName))
            {
                var appPath = appInfo.VirtualPath;
                if (!string.IsNullOrEmpty(appPath) && appPath != "/" && appPath.Length > 0)
                {
                    // A virtual path that does not begin with "/" is dropped rather than appended,
                    // so the name never runs together with the path.
                    if (appPath.StartsWith("/"))
                    {
                        websiteName += appPath;
                    }
                }

                return websiteName;
            }
            
            return appInfo.AppName;
        }

        public string AppName { get; set; }
        public string VirtualPath { get; private set; }
        public string PhysicalPath { get; private set; }
        public string Group { get; private set; }
        public string AppCode { get; private set; }
        
        public string AppTags { get; private set;}
        public string LibraryTags { get; private set;}
        public string FindingTags { get; set;}
        public string VersionTag { get; private set; }
        public string Metadata { get; private set; }
        
        public event EventHandler<CreationSettingsUpdatedArgs> CreationSettingsUpdated;
        public AppCreationSettings CreationSettings
        {
            get { return _creationSettings; }
            set
            {
                var oldSettings = _creationSettings;
                _creationSettings = value;
                // The sender is the previous settings object, not this instance, and may be null
                // on the first assignment. The event fires on every set, even when the value is
                // unchanged.
                CreationSettingsUpdated?.Invoke(oldSettings, new CreationSettingsUpdatedArgs(oldSettings, value));
            }
        }

        private AppCreationSettings _creationSettings;
        public DateTime AppActivityLastUpdate { get; set; }
        public DateTime AppActivityLastSent { get; set; }
        public ApplicationStatus Status { get; set; }
        /// <summary>
        /// Computed from Status on each read, so it follows any later status change.
        /// </summary>
        public bool ShouldBeAnalyzed => Status == ApplicationStatus.ShouldBeAnalyzed;
        public string SessionId { get; set; }
        public string SessionMetadata { get; set; }
        public string EndorsedSessionId { get; set; }
    }
}
