/*
 * Builds the SensorsApplicationInfo record from configuration settings and the StartupContext
 * paths. Only the application name goes through a fallback chain (GetAppName); every other field
 * is read straight from configuration, so an unset key passes through as whatever GetStringValue
 * returns for it.
 */
using System;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Wrappers;
using Telrario.TeamServer;

namespace LanlaTra.Platform
{
    public class SensorsApplicationInfoFactory : ISensorsApplicationInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly StartupContext _startupContext;

        public SensorsApplicationInfoFactory(IConfiguration config, IEnvironmentWrap environmentWrap, StartupContext startupContext)
        {
            _config = config;
            _environmentWrap = environmentWrap;
            _startupContext = startupContext;
        }

        /// <summary>
        /// Reads the virtual and web root paths from the startup context and the rest from
        /// configuration keys, then passes them in the constructor's own order, with the version
        /// placed after the tag fields.
        /// </summary>
        public SensorsApplicationInfo Create()
        {
            var virtualRootPath = _startupContext.VirtualRootPath;
            var webRootPath = _startupContext.WebRootPath;

            var appName = GetAppName();

            var appVer = _config.GetStringValue("application.version");
            var appGroup = _config.GetStringValue("application.group");
            var appCode = _config.GetStringValue("application.code");
            var appTags = _config.GetStringValue("application.tags");
            var inventoryTags = _config.GetStringValue("inventory.tags");
            var assessTags = _config.GetStringValue("assess.tags");
            var appMetadata = _config.GetStringValue("application.metadata"); // custom metadata in the UI
            var appSessionId = _config.GetStringValue("application.session_id");
            var appSessionMetadata = _config.GetStringValue("application.session_metadata"); // custom metadata on the outbound http connection

            return new SensorsApplicationInfo(appName, virtualRootPath, webRootPath, appGroup, appCode, appTags, inventoryTags, assessTags, appVer, appMetadata, appSessionId, appSessionMetadata);
        }

        /// <summary>
        /// Tries each source in turn and stops at the first non-empty one: the application.name
        /// setting, then WEBSITE_SITE_NAME, then the virtual root or process friendly name, and
        /// finally StartupContext.ApplicationName.
        /// </summary>
        private string GetAppName()
        {
            var appName = _config.GetStringValue("application.name");
            if (!string.IsNullOrEmpty(appName))
            {
                return appName;
            }

            var azureAppServiceName = _environmentWrap.GetEnvironmentVariable("WEBSITE_SITE_NAME");
            if (azureAppServiceName != null && !string.IsNullOrEmpty(azureAppServiceName))
            {
                var virtualRootPath = _startupContext.VirtualRootPath;
                // Appends the virtual root only when it begins with a slash and is more than a
                // bare slash: site "shop" with root "/api" gives "shop/api", and root "/" leaves
                // "shop".
                if (!string.IsNullOrEmpty(virtualRootPath) && virtualRootPath != "/" && virtualRootPath.Length > 0 &&
                    virtualRootPath.StartsWith("/"))
                {
                    azureAppServiceName += virtualRootPath;
                }

                return azureAppServiceName;
            }

            // A null or empty root uses the AppDomain friendly name; otherwise leading slashes are
            // trimmed, so "/api" gives "api", while "/" gives an empty string that falls through
            // to ApplicationName.
            var name = string.IsNullOrEmpty(_startupContext.VirtualRootPath) ? AppDomain.CurrentDomain.FriendlyName : _startupContext.VirtualRootPath.TrimStart('/');
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            return _startupContext.ApplicationName;
        }
    }
}
