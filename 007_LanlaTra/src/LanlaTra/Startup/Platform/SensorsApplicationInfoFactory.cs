/*
 * Builds the SensorsApplicationInfo for the hosted application by combining paths from the shared
 * startup context with values read from configuration keys under application, inventory and
 * assess. Create is the public entry point, and it relies on GetAppName to pick the name.
 * GetAppName walks a fixed precedence: the configured name, then the site-name environment
 * variables, then fallbacks that depend on the runtime. On .NET Core that last fallback also
 * writes the chosen name back into the startup context, so later readers of that context see it.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.TeamServer;
using System;
using System.Linq;

namespace LanlaTra.Startup.Platform
{
    public class SensorsApplicationInfoFactory : ISensorsApplicationInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IEnvironmentWrap _environmentWrap;
        /// <summary>
        /// Shared startup state, read for the virtual and web root paths; on .NET Core GetAppName
        /// overwrites its ApplicationName.
        /// </summary>
        private readonly Common.StartupContext _startupContext;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

        public SensorsApplicationInfoFactory(
            IConfiguration config,
            IEnvironmentWrap environmentWrap,
            Common.StartupContext startupContext,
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
            string rootpath = _startupContext.VirtualRootPath;
            string webRootPath = _startupContext.WebRootPath;
            // Resolved before the configuration reads below, and it can change
            // _startupContext.ApplicationName as a side effect.
            string name = GetAppName();

            string version = _config.GetStringValue("application.version");
            string group = _config.GetStringValue("application.group");
            string code = _config.GetStringValue("application.code");
            string tags = _config.GetStringValue("application.tags");
            string inventoryTags = _config.GetStringValue("inventory.tags");
            string assessTags = _config.GetStringValue("assess.tags");
            string appMetadata = _config.GetStringValue("application.metadata");
            string sessionId = _config.GetStringValue("application.session_id");
            string sessionMetadata = _config.GetStringValue("application.session_metadata");

            // Arguments are positional and do not follow the read order above (version comes after
            // the assess tags), so any reordering here must match the SensorsApplicationInfo
            // constructor.
            return new SensorsApplicationInfo(
                name,
                rootpath,
                webRootPath,
                group,
                code,
                tags,
                inventoryTags,
                assessTags,
                version,
                appMetadata,
                sessionId,
                sessionMetadata);
        }

        /// <summary>
        /// Gets the app name in the following order: 
        /// Custom name,
        /// The configured IIS site name from the environment variable (usually Azure Functions and app services)
        /// App setting WEBSITE_SITE_NAME (In app services, this is being overridden for some reason). Also applies to Azure Functions.
        /// Dotnet Core: The app domain name.
        /// Standard dotnet: The virtual root path, or the app domain name when there is none.
        /// Fallback: The application name from the startup context. 
        /// </summary>
        private string GetAppName()
        {
            string name = _config.GetStringValue("application.name");

            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            // Outside Azure Functions, a non-empty site name from either environment variable is
            // returned as is, with no root path appended.
            if (!_azureFunctionsEnvironment.IsAzureFunctions)
            {
                var siteNameVariable = _environmentWrap.GetEnvironmentVariable("WEBSITE_SITE_NAME");

                if (siteNameVariable != null)
                {
                    if (!string.IsNullOrEmpty(siteNameVariable))
                    {
                        return siteNameVariable;
                    }
                }

                var appSettingsName = _environmentWrap.GetEnvironmentVariable("APPSETTING_WEBSITE_SITE_NAME");
                if (appSettingsName != null)
                {
                    if (!string.IsNullOrEmpty(appSettingsName))
                    {
                        return appSettingsName;
                    }
                }
            }

            // For some reason, the APPSETTING_WEBSITE_SITE_NAME is being overridden with the azure app, so we'll use the other environment variable.
            name = _environmentWrap.GetEnvironmentVariable("WEBSITE_SITE_NAME");

            // Reached under Azure Functions, or when neither variable above held a value; with an
            // unchanged environment only the Functions case can find a non-empty value here.
            if (name != null)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    string rootPath = _startupContext.VirtualRootPath;

                    if (!string.IsNullOrEmpty(rootPath))
                    {
                        // A root of "/" adds nothing, and a root without a leading slash is
                        // ignored; a rooted path is appended verbatim, e.g. site "orders" with
                        // root "/api" gives "orders/api".
                        if (rootPath != "/" && rootPath.Length > 0)
                        {
                            if (rootPath.StartsWith("/"))
                            {
                                name += rootPath;
                            }
                        }
                    }

                    return name;
                }
            }

            if (_runtimeUtil.NetCore)
            {
                // The assignment stores the AppDomain friendly name in the shared context and
                // returns it, so the virtual root path is never consulted on .NET Core.
                return _startupContext.ApplicationName = AppDomain.CurrentDomain.FriendlyName;
            }

            // Strips leading slashes, so "/shop" becomes "shop" and a root of "/" becomes empty,
            // which then falls through to the check below.
            string gatheredName = string.IsNullOrEmpty(_startupContext.VirtualRootPath)
                ? AppDomain.CurrentDomain.FriendlyName
                : _startupContext.VirtualRootPath.TrimStart('/');

            if (string.IsNullOrEmpty(gatheredName))
            {
                // When nothing usable was gathered, the context's ApplicationName wins; if that is
                // also null, the empty or null gathered value is returned.
                return _startupContext.ApplicationName ?? gatheredName;
            }

            return gatheredName;
        }
    }
}
