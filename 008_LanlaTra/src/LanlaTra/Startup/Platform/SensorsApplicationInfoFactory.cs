/*
 * Builds the SensorsApplicationInfo record that describes the running application. It combines
 * paths from the shared StartupContext, a set of application.*, inventory.* and assess.*
 * configuration strings, and a resolved application name. The name comes from a chain of
 * fallbacks: explicit configuration, Azure environment variables, the AppDomain friendly name,
 * then the virtual root path. On .NET Core, resolving the name also writes it back into
 * StartupContext.ApplicationName, so later readers of that context see the same value.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Wrappers;
using DalteNo;
using DalteNo.Utilities;
using Telrario.TeamServer;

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

        /// <summary>
        /// Each call rereads the configuration and the startup context, so the result reflects
        /// their values at call time. The configuration strings are passed through unchecked, and
        /// any of them may be null or empty.
        /// </summary>
        public SensorsApplicationInfo Create()
        {
            string absolutePath = _startupContext.VirtualRootPath;
            string physicalApplicationPath = _startupContext.WebRootPath;
            
            string appName = GetAppName();

            string appVersion = _config.GetStringValue("application.version");
            string appGroup = _config.GetStringValue("application.group");
            string appCode = _config.GetStringValue("application.code");
            string appTags = _config.GetStringValue("application.tags");
            string inventoryTags = _config.GetStringValue("inventory.tags"); 
            string assessTags = _config.GetStringValue("assess.tags");
            string metadata = _config.GetStringValue("application.metadata");
            string sessionId = _config.GetStringValue("application.session_id");
            string sessionMetadata = _config.GetStringValue("application.session_metadata");

            // The argument order differs from the read order: appVersion is passed after
            // assessTags.
            var appInfo = new SensorsApplicationInfo(appName, absolutePath, physicalApplicationPath, appGroup, appCode, appTags,
                inventoryTags, assessTags, appVersion, metadata, sessionId, sessionMetadata);

            return appInfo;
        }

        private string GetAppName()
        {
            // A configured name wins outright; only a null or empty value moves on to environment
            // detection.
            string name = _config.GetStringValue("application.name");
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            if (_azureFunctionsEnvironment.IsAzureFunctions)
            {
                // AZURE FUNCTIONS
                // For Azure Function App in Consumption plan: represents the Function App name
                // For Azure App Service in Basic plan and higher: represents the App Service app name
                string prodAzureFncAppName = _environmentWrap.GetEnvironmentVariable("WEBSITE_SITE_NAME");
                // The null-conditional comparison treats a missing variable (null length) and an
                // empty one alike, since both fail the > 0 test.
                if (prodAzureFncAppName?.Length > 0)
                {
                    return prodAzureFncAppName;
                }
                
                // If both Azure Functions variables are empty, control falls through to the App
                // Service branch below, which rereads WEBSITE_SITE_NAME and so skips it too.
                string localAzureFncAppName = _environmentWrap.GetEnvironmentVariable("APPSETTING_WEBSITE_SITE_NAME");
                if (localAzureFncAppName?.Length > 0)
                {
                    return localAzureFncAppName;
                }
            }

            // AZURE APP SERVICE
            string webappName = _environmentWrap.GetEnvironmentVariable("WEBSITE_SITE_NAME");
            if (webappName?.Length > 0)
            {
                string virtualPath = _startupContext.VirtualRootPath;
                // A root of "/" adds nothing. A non-root path that starts with "/" is appended to
                // the site name; for example, site "shop" with virtual path "/api" gives
                // "shop/api". A path without a leading slash is ignored.
                if (!string.IsNullOrEmpty(virtualPath) && virtualPath != "/" && virtualPath.Length > 0)
                {
                    if (virtualPath.StartsWith("/"))
                    {
                        webappName = webappName + virtualPath;
                    }
                }
                return webappName;
            }

            if (_runtimeUtil.NetCore)
            {
                // This assignment expression stores the friendly name on the shared startup
                // context and also returns it.
                return _startupContext.ApplicationName = AppDomain.CurrentDomain.FriendlyName;
            }

            // Outside .NET Core, the virtual root path minus its leading slashes is preferred; for
            // example, "/shop" gives "shop". When the path is empty, the AppDomain friendly name
            // is used instead. A root of "/" trims to "" and drops through to the final return.
            var coreAppName = string.IsNullOrEmpty(_startupContext.VirtualRootPath) ? AppDomain.CurrentDomain.FriendlyName : _startupContext.VirtualRootPath.TrimStart('/');
            if (!string.IsNullOrEmpty(coreAppName))
            {
                return coreAppName;
            }

            // Auto build name: this can be a Console or other app
            // try to use the name set by the host first, before obtaining it locally.
            return _startupContext.ApplicationName ?? coreAppName;
        }

    }
}
