/*
 * Assembles the application description for the sensors from the startup context and a set of
 * configuration keys. Create reads every value fresh on each call. Only the application name
 * involves logic: configured name first, then an environment variable, then the virtual root path
 * or app-domain name, then the startup context's application name.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Wrappers;
using Telrario.TeamServer;
using System;

namespace LanlaTra.Platform
{
	public class SensorsApplicationInfoFactory : ISensorsApplicationInfoFactory
	{
		private readonly StartupContext _startupContext;
		private readonly IEnvironmentWrap _environmentWrap;
		private readonly IConfiguration _config;

		public SensorsApplicationInfoFactory(
			IConfiguration config,
			IEnvironmentWrap environmentWrap,
			StartupContext startupContext)
		{
			_config = config;
			_environmentWrap = environmentWrap;
			_startupContext = startupContext;
		}

		public SensorsApplicationInfo Create()
		{
			var context = _startupContext.VirtualRootPath;
			var runtimePath = _startupContext.WebRootPath;
			var appName = GetAppName();
			var appVersion = _config.GetStringValue("application.version");
			var groupName = _config.GetStringValue("application.group");
			var appCode = _config.GetStringValue("application.code");
			var appTags = _config.GetStringValue("application.tags");
			var inventoryTags = _config.GetStringValue("inventory.tags");
			var assessTags = _config.GetStringValue("assess.tags");
			var metadata = _config.GetStringValue("application.metadata");
			var sessionId = _config.GetStringValue("application.session_id");
			var sessionMetadata = _config.GetStringValue("application.session_metadata");

			return new SensorsApplicationInfo(
				appName,
				context,
				runtimePath,
				groupName,
				appCode,
				appTags,
				inventoryTags,
				assessTags,
				appVersion,
				metadata,
				sessionId,
				sessionMetadata);
		}

		/// <summary>
		/// Returns the first non-empty candidate in that order; the last step, ApplicationName, is
		/// returned even if it is empty.
		/// </summary>
		private string GetAppName()
		{
			var configuredName = _config.GetStringValue("application.name");
			if (string.IsNullOrEmpty(configuredName) == false)
			{
				return configuredName;
			}
			var appName = _environmentWrap.GetEnvironmentVariable("WEBSITE_SITE_NAME");
			if (appName != null && !string.IsNullOrEmpty(appName))
			{
				var virtualRootPath = _startupContext.VirtualRootPath;
				if (!string.IsNullOrEmpty(virtualRootPath))
				{
					// Only a non-root path starting with a slash is appended, e.g. site "shop"
					// with virtual root "/api" gives "shop/api", while "/" leaves "shop".
					if (virtualRootPath != "/" && virtualRootPath.Length > 0 && virtualRootPath.StartsWith("/"))
					{
						appName += virtualRootPath;
					}
				}
				return appName;
			}
			// With no virtual root the app-domain friendly name is used; otherwise leading slashes
			// are trimmed, so "/api" becomes "api", and "/" trims to empty and falls through to
			// ApplicationName.
			var fallbackName = string.IsNullOrEmpty(_startupContext.VirtualRootPath)
				? AppDomain.CurrentDomain.FriendlyName
				: _startupContext.VirtualRootPath.TrimStart('/');
			if (!string.IsNullOrEmpty(fallbackName))
			{
				return fallbackName;
			}
			return _startupContext.ApplicationName;
		}
	}
}
