using System;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Getters
{
    public class AgentInstallTypeGetter
    {
        /// <summary>
        /// These strings are the reported install types. Installer is also the value expected in
        /// TELRARIO_SOURCE.
        /// </summary>
        public const string Installer = "installer";
        public const string Manual = "manual";
        public const string SiteExtension = "site-extension";
        
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironmentWrap _environment;

        public AgentInstallTypeGetter(IRuntimeUtil runtimeUtil, IEnvironmentWrap environment)
        {
            _runtimeUtil = runtimeUtil;
            _environment = environment;
        }

        /// <summary>
        /// Installer signals are checked first, so an installer-based agent on Azure still reports
        /// as installer. Anything not matched counts as manual.
        /// </summary>
        public string GetAgentInstallType()
        {
            if (_runtimeUtil.InsideAgentService || 
                IsInstalledFrameworkSensors() || IsInstalledCoreSensors())
            {
                return Installer;
            }

            if (IsAzureSiteExtension())
            {
                return SiteExtension;
            }

            return Manual;
        }

        /// <summary>
        /// Agent installed via MSI for ASP.NET, there will be no NetCore,  means NETFramework
        /// </summary>
        private bool IsInstalledFrameworkSensors() => _runtimeUtil.NetFramework && _runtimeUtil.IisOnly;

        /// <summary>
        /// Agent installed via MSI for ASP.NET Core, on NetCore there will be no IIS calls,
        /// the TELRARIO_SOURCE variable is also another check for installer replacement
        /// </summary>
        private bool IsInstalledCoreSensors() => _runtimeUtil.NetCore &&
            _environment.GetEnvironmentVariable("TELRARIO_SOURCE") == Installer;

        /// <summary>
        /// This is determined by azure and the install directory variable pointing to the site extension variable
        /// </summary>
        private bool IsAzureSiteExtension()
        {
            if (_runtimeUtil.AzureEnvironment)
            {
                // A missing or empty TELRARIO_INSTALL_DIRECTORY means this is not a site
                // extension.
                if (_environment.GetEnvironmentVariable("TELRARIO_INSTALL_DIRECTORY") is { } variable &&
                    !string.IsNullOrEmpty(variable))
                {
                    // The prefix match ignores case, since the file system does not distinguish
                    // casing of the path.
                    if (variable.StartsWith("D:\\Home\\siteextensions", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
