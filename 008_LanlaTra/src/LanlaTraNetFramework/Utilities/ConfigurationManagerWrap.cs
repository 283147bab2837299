/*
 * Forwards app settings reads, section lookup and refresh, and the opening of a mapped config file
 * to the static ConfigurationManager through an instance interface. Any opened Configuration is
 * wrapped in a private adapter that exposes only its AppSettings.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace LanlaTraNetFramework.Utilities
{
    /// <summary>
    /// Agent-side adapter class that wraps <see cref="ConfigurationManager"/> calls to allow mocks to
    /// override configuration manager behavior.
    /// </summary>
    public class ConfigurationManagerWrap : IConfigurationManagerWrap
    {
        public NameValueCollection AppSettings => ConfigurationManager.AppSettings;

        public object GetSection(string sectionName)
        {
            return ConfigurationManager.GetSection(sectionName);
        }

        public void RefreshSection(string sectionName)
        {
            ConfigurationManager.RefreshSection(sectionName);
        }

        /// <summary>
        /// The path becomes the ExeConfigFilename of a new file map, so the named file is opened
        /// rather than the running executable's own config. The user level is passed through
        /// unchanged.
        /// </summary>
        public IConfigurationWrap OpenMappedExeConfiguration(string path, ConfigurationUserLevel configurationUserLevel)
        {
            return new ConfigurationWrap(
                ConfigurationManager.OpenMappedExeConfiguration(
                    new ExeConfigurationFileMap
                    {
                        ExeConfigFilename = path
                    },
                    configurationUserLevel));
        }
        
        private class ConfigurationWrap : IConfigurationWrap
        {
            private readonly Configuration _config;

            public ConfigurationWrap(Configuration config)
            {
                _config = config;
            }

            public AppSettingsSection AppSettings => _config.AppSettings;
        }
    }
}
