using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Data.Getters
{
    public class AgentInstallTypeGetter
    {
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironmentWrap _environment;

        public const string Installer = "installer";
        public const string Manual = "manual";
        public const string SiteExtension = "site-extension";
        public const string KubernetesOperator = "kubernetes-operator";

        public AgentInstallTypeGetter(IRuntimeUtil runtimeUtil, IEnvironmentWrap environment)
        {
            _runtimeUtil = runtimeUtil;
            _environment = environment;
        }

        /// <summary>
        /// Checks run in priority order, so a process that matches the installer rules reports
        /// "installer" even inside Azure or with TELRARIO_SOURCE set to the operator value;
        /// "manual" is the fallback when nothing matches.
        /// </summary>
        public string GetAgentInstallType()
        {
            if (_runtimeUtil.InsideAgentService ||
                IsInstalledFrameworkSensors() ||
                IsInstalledCoreSensors())
            {
                return Installer;
            }

            if (IsAzureSiteExtension())
            {
                return SiteExtension;
            }

            if (IsOperator())
            {
                return KubernetesOperator;
            }

            return Manual;
        }

        private bool IsInstalledFrameworkSensors()
        {
            return _runtimeUtil.NetFramework && _runtimeUtil.IisOnly;
        }

        private bool IsInstalledCoreSensors()
        {
            // On .NET Core only the TELRARIO_SOURCE variable marks an installer deployment; a
            // missing variable compares unequal and falls through.
            return _runtimeUtil.NetCore && _environment.GetEnvironmentVariable("TELRARIO_SOURCE") == Installer;
        }

        private bool IsOperator()
        {
            return _environment.GetEnvironmentVariable("TELRARIO_SOURCE") == KubernetesOperator;
        }

        private bool IsAzureSiteExtension()
        {
            // All conditions must hold; the prefix comparison ignores case, since the file system
            // does not distinguish casing of the path.
            if (_runtimeUtil.AzureEnvironment &&
                _environment.GetEnvironmentVariable("TELRARIO_INSTALL_DIRECTORY") is string telrarioInstallDirectory &&
                !string.IsNullOrEmpty(telrarioInstallDirectory) &&
                telrarioInstallDirectory.StartsWith(@"D:\Home\siteextensions", System.StringComparison.OrdinalIgnoreCase)
            )
            {
                return true;
            }

            return false;
        }
    }
}
