using DalteNo.Configurations;
using DalteNo.Logs;
using System;
using System.IO;
using LanlaTra.Model;

namespace DalteNo.SensorsMessages
{
	/// <summary>
	/// Contains information about an application instance
	/// </summary>
	public class AppInfo
	{
		/// <summary>
		/// Server Path in the file system
		/// </summary>
		public string ServerPath { get; set; }

		/// <summary>
		/// Virtual name of the application
		/// </summary>
		public string VirtualPath { get; set; }

		/// <summary>
		/// Directory the application is running on
		/// </summary>
		public string PhysicalPath { get; set; }

		/// <summary>
		/// Website name
		/// </summary>
		public string SiteName { get; set; }

		/// <summary>
		/// Name of the AppDomain the application is running on
		/// </summary>
		public string AppDomainName { get; set; }

		/// <summary>
		/// Application name as it was detected by default
		/// </summary>
		public string RealAppName { get; set; }

		/// <summary>
		/// Name of the application to be used in all products or overriden by user
		/// </summary>
		public string AppName { get; set; }

		/// <summary>
		/// The application's framework
		/// </summary>
		public string FrameworkVersion { get; set; }

		/// <summary>
		/// Values defined and overridden by the telrario web.config
		/// </summary>
		public TelrarioWebConfigValues WebConfigOverrides { get; set; }

		/// <summary>
		/// <inheritdoc cref="AppInfo"/>
		/// </summary>
		[Obsolete("AppInfo(Config config, ...) instead.", true)]
		public AppInfo()
		{ }

		/// <summary>
		/// <inheritdoc cref="AppInfo"/>
		/// </summary>
		/// <param name="config">Configuration from the local agent config file</param>
		/// <param name="startupContext">Physical data representing the app start</param>
		public AppInfo(IConfiguration config, StartupContext startupContext) : this(
			config,
			startupContext.ServerExecutablePath,
			startupContext.VirtualRootPath,
			startupContext.WebRootPath,
			startupContext.ApplicationName,
			AppDomain.CurrentDomain.FriendlyName)
		{ }

		/// <inheritdoc cref="AppInfo"/>
		public AppInfo(IConfiguration config, 
					   string serverPath, 
					   string virtualPath, 
					   string physicalPath, 
					   string siteName, 
					   string appDomainName)
		{
			ServerPath = serverPath;
			VirtualPath = virtualPath;
			PhysicalPath = physicalPath;
			SiteName = siteName;
			AppDomainName = appDomainName;
			// Example: virtual path "/orders" gives "orders"; a null or empty path falls back to
			// the AppDomain name.
			RealAppName = string.IsNullOrEmpty(virtualPath) ? AppDomainName : virtualPath.TrimStart('/');

			// Only a null value falls back to RealAppName here; an empty configured name is left
			// to DetermineApplicationName.
			string configAppName = config != null ? config.GetStringValue("application.name") : null;
			if (configAppName is null)
			{
				configAppName = RealAppName;
			}
			// Whichever value is chosen, an empty name falls through to RealAppName and then
			// SiteName, so AppName is null only if all three are empty.
			AppName = DetermineApplicationName(configAppName);
			// Records the runtime version the agent is running in, not a version taken from the
			// application.
			FrameworkVersion = Environment.Version.ToString();
			Logging.LogVerbose($"Initialized AppInfo with AppName: {AppName}");
		}

		private string DetermineApplicationName(string configAppName)
		{
			if (!string.IsNullOrEmpty(configAppName))
			{
				return configAppName;
			}

			if (!string.IsNullOrEmpty(RealAppName))
				return RealAppName;

			return SiteName;
		}
	}
}
