/*
 * Gathers the application's identity and tags for requests to the team server. The constructor
 * copies paths from an AppInfo, chooses the application name, and reads codes, tags, version,
 * group, metadata and session values from configuration keys. CreationSettings raises
 * CreationSettingsUpdated on each assignment, and AppName, FindingTags, session values, status and
 * activity times stay publicly settable.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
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
			PhysicalPath = appInfo.PhysicalPath;
			AppName = GetAppName(config, appInfo, environment);
			AppCode = config.GetStringValue("application.code");
			AppTags = config.GetStringValue("application.tags");
			LibraryTags = config.GetStringValue("inventory.tags");
			FindingTags = config.GetStringValue("assess.tags");
			VersionTag = config.GetStringValue("application.version");
			Group = config.GetStringValue("application.group");
			Metadata = config.GetStringValue("application.metadata");
			SessionMetadata = config.GetStringValue("application.session_metadata");
			SessionId = config.GetStringValue("application.session_id");
		}

		/// <summary>
		/// Picks the name in order: a non-empty application.name setting, then the
		/// WEBSITE_SITE_NAME environment variable with the virtual path appended, then the name
		/// already chosen by AppInfo.
		/// </summary>
		private static string GetAppName(IConfiguration config, AppInfo appInfo, IEnvironment environment)
		{
			string appName = config.GetStringValue("application.name");
			if (!string.IsNullOrEmpty(appName))
			{
				return appName;
			}

			string siteName = environment.GetEnvironmentVariable("WEBSITE_SITE_NAME");
			if (string.IsNullOrEmpty(siteName))
			{
				// No site name means no site-based naming, so the AppInfo name, which already
				// considered configuration and the virtual path, is kept.
				return appInfo.AppName;
			}

			appName = siteName;
			var virtualPath = appInfo.VirtualPath;
			// For site "shop" and virtual path "/api" the name becomes "shop/api"; a path of "/"
			// or null leaves "shop", and "api" without a leading slash is not appended.
			if (!string.IsNullOrEmpty(virtualPath) &&
				virtualPath != "/" &&
				virtualPath.Length > 0)
			{
				if (virtualPath.StartsWith("/"))
				{
					appName += virtualPath;
				}
			}
			return appName;
		}
		#region IRequestApplicationInfo Members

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
			get
			{
				return _creationSettings;
			}
			set
			{
				var oldCreationSettings = _creationSettings;
				_creationSettings = value;
				// The previous value is passed as the sender and in the args, and the event fires
				// even when the new value equals the old one.
				CreationSettingsUpdated?.Invoke(oldCreationSettings, new CreationSettingsUpdatedArgs(oldCreationSettings, value));
			}
		}

		public DateTime AppActivityLastUpdate { get; set; }

		public DateTime AppActivityLastSent { get; set; }

		public ApplicationStatus Status { get; set; }

		/// <summary>
		/// True only for the ShouldBeAnalyzed status; any other status turns analysis off.
		/// </summary>
		public bool ShouldBeAnalyzed => Status == ApplicationStatus.ShouldBeAnalyzed;

		public string SessionId { get; set; }

		public string SessionMetadata { get; set; }

		public string EndorsedSessionId { get; set; }
		#endregion
	}
}
