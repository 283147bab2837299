using System;
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.Wrappers;

namespace Telrario.LocalClient
{
	public class LocalClientApplicationInfo : IRequestApplicationInfo
	{
		/// <summary>
		/// The features argument is not read: the configuration already carries the server's
		/// settings, so every value here comes from it.
		/// </summary>
		public LocalClientApplicationInfo(IConfiguration config, IEnvironment environment, AppInfo appInfo, Features features = null)
		{
			VirtualPath = appInfo.VirtualPath;
			PhysicalPath = appInfo.PhysicalPath;

			// VirtualPath must be set before this because the site-name rule reads appInfo's
			// virtual path.
			AppName = GetAppName(config, appInfo, environment);

			// overrideable config settings below
			VersionTag = config.GetStringValue("application.version");
			Group = config.GetStringValue("application.group");
			AppCode = config.GetStringValue("application.code");

			// tags for both app, library, and finding
			AppTags = config.GetStringValue("application.tags");
			LibraryTags = config.GetStringValue("inventory.tags");
			FindingTags = config.GetStringValue("assess.tags");

			Metadata = config.GetStringValue("application.metadata");


			// config settings that are not user overrideable
			SessionId = config.GetStringValue("application.session_id");
			SessionMetadata = config.GetStringValue("application.session_metadata");
		}

		private static string GetAppName(IConfiguration config, AppInfo appInfo, IEnvironment environment)
		{
			// 1) Use application.name if defined in the agent configuration file
			var appName = config.GetStringValue("application.name");
			if (!string.IsNullOrEmpty(appName))
			{
				return appName;
			}

			// 2) Use Site Name if agent is running in Microsoft Azure App Service
			var siteName = environment.GetEnvironmentVariable("WEBSITE_SITE_NAME");
			// The rules are ordered: configured name, then App Service site name, then the
			// sensor's own name.
			if (!string.IsNullOrEmpty(siteName))
			{
				// In .NET Core, app.Path will be the full URL path (e.g. /Foo?q=bar) of the most recent request, in essence an "active" default appName that will mutate based on user activity
				// In Net Core: We will set it to the original sensor value.  There are conditions where the Sensor will not set the app.Path anymore, but in dev the App.Path is '/'.
				var rootPath = appInfo.VirtualPath;
				// Only a non-root path starting with "/" is appended, so site "shop" with path
				// "/api" gives "shop/api" and "/" leaves "shop".
				if (!string.IsNullOrEmpty(rootPath) && rootPath != "/" && rootPath.Length > 0 && rootPath.StartsWith("/"))
				{
					siteName += rootPath;
				}
				return siteName;
			}

			// 3) Default on original sensor app name value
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
		/// Only a ShouldBeAnalyzed status marks the app for analysis; every other status disables it.
		/// </summary>
		public bool ShouldBeAnalyzed => this.Status == ApplicationStatus.ShouldBeAnalyzed;

		public string SessionId { get; set; }
		public string SessionMetadata { get; set; }
		public string EndorsedSessionId { get; set; }

		public int ConfigVersion { get; private set; }
		public void IncrementConfigVersion()
		{
			ConfigVersion++;
		}
	}
}
