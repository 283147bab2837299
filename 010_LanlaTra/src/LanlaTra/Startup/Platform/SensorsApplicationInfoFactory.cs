/*
 * Builds the SensorsApplicationInfo for this process. Create takes the virtual and web root paths
 * from the shared StartupContext, resolves a display name through GetAppName, and reads every
 * other field as a string from application, inventory and assess configuration keys. GetAppName
 * tries its sources in a fixed order and returns the first non-empty one. On .NET Core it also
 * writes the chosen name back into the StartupContext.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.TeamServer;
using DalteNo;

namespace LanlaTra.Startup.Platform
{
	public class SensorsApplicationInfoFactory : ISensorsApplicationInfoFactory
	{
		private readonly IConfiguration _config;
		private readonly IEnvironmentWrap _environmentWrap;
		private readonly StartupContext _startupContext;
		private readonly IRuntimeUtil _runtimeUtil;
		private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

		public SensorsApplicationInfoFactory(IConfiguration config,
			IEnvironmentWrap environmentWrap,
			StartupContext startupContext,
			IRuntimeUtil runtimeUtil,
			IAzureFunctionsEnvironment azureFunctionsEnvironment)
		{
			_config = config;
			_environmentWrap = environmentWrap;
			_startupContext = startupContext;
			_runtimeUtil = runtimeUtil;
			_azureFunctionsEnvironment = azureFunctionsEnvironment;
		}

		public SensorsApplicationInfo Create()
		{
			var appPath = _startupContext.VirtualRootPath;
			var webrootPath = _startupContext.WebRootPath;

			var appName = GetAppName();
			var appVersion = _config.GetStringValue("application.version");
			var appGroup = _config.GetStringValue("application.group");
			var appCode = _config.GetStringValue("application.code");
			var appTags = _config.GetStringValue("application.tags");
			var inventoryTags = _config.GetStringValue("inventory.tags");
			var assessTags = _config.GetStringValue("assess.tags");
			var appMetadata = _config.GetStringValue("application.metadata");
			var appSessionId = _config.GetStringValue("application.session_id");
			var appSessionMetadata = _config.GetStringValue("application.session_metadata");

			// Arguments are positional, so this order must match the SensorsApplicationInfo
			// constructor; note that the version goes after the tag values, not where it was read.
			return new SensorsApplicationInfo(
				appName, appPath, webrootPath, appGroup, appCode, appTags, inventoryTags, assessTags, appVersion, appMetadata, appSessionId, appSessionMetadata);
		}

		private string GetAppName()
		{
			var telrarioAppName = _config.GetStringValue("application.name");
			if (!string.IsNullOrEmpty(telrarioAppName))
			{
				return telrarioAppName;
			}

			// APPSETTING_WEBSITE_SITE_NAME is consulted only on Azure Functions; if both variables
			// are empty, control falls through to the general WEBSITE_SITE_NAME check below.
			if (_azureFunctionsEnvironment.IsAzureFunctions)
			{
				var azureFunctionsName = _environmentWrap.GetEnvironmentVariable("WEBSITE_SITE_NAME");
				if (azureFunctionsName != null && !string.IsNullOrEmpty(azureFunctionsName))
				{
					return azureFunctionsName;
				}
				var appSettingNames = _environmentWrap.GetEnvironmentVariable("APPSETTING_WEBSITE_SITE_NAME");
				if (appSettingNames != null && !string.IsNullOrEmpty(appSettingNames))
				{
					return appSettingNames;
				}
			}

			// A site name gets a non-root virtual path appended: site "shop" with path "/api"
			// gives "shop/api". A path of "/" or one not starting with "/" leaves the name
			// unchanged.
			var appName = _environmentWrap.GetEnvironmentVariable("WEBSITE_SITE_NAME");
			if (appName != null && !string.IsNullOrEmpty(appName))
			{
				var appPath = _startupContext.VirtualRootPath;
				if (!string.IsNullOrEmpty(appPath))
				{
					if (appPath != "/" && appPath.Length > 0)
					{
						if (appPath.StartsWith("/"))
						{
							appName += appPath;
						}
					}
				}
				return appName;
			}

			if (_runtimeUtil.NetCore)
			{
				return _startupContext.ApplicationName = AppDomain.CurrentDomain.FriendlyName;
			}

			// An empty virtual root gives FriendlyName, and "/app" trims to "app". The root "/"
			// trims to an empty string, so the method falls back to the stored ApplicationName,
			// and returns that empty string if none is stored.
			var result = string.IsNullOrEmpty(_startupContext.VirtualRootPath) ? AppDomain.CurrentDomain.FriendlyName : _startupContext.VirtualRootPath.TrimStart('/');

			if (!string.IsNullOrEmpty(result))
			{
				return result;
			}
			return _startupContext.ApplicationName ?? result;
		}
	}

}
