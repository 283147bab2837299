/*
 * Exposes the static System.Configuration.ConfigurationManager through the IConfigurationManager
 * interface, passing app settings, section lookup and section refresh straight through. Opening a
 * mapped exe configuration builds an ExeConfigurationFileMap from the given path. The opened
 * Configuration is returned inside ConfigurationWrap, which exposes only its appSettings section.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace DalteNo.IO
{
    public class ConfigurationManagerWrap : IConfigurationManager
    {
        public NameValueCollection AppSettings => ConfigurationManager.AppSettings;
        public object GetSection(string sectionName) => ConfigurationManager.GetSection(sectionName);
        public void RefreshSection(string sectionName) => ConfigurationManager.RefreshSection(sectionName);

        public IConfiguration OpenMappedExeConfiguration(string path, ConfigurationUserLevel configurationUserLevel)
        {
            return new ConfigurationWrap(ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, configurationUserLevel));
        }
    }

    public class ConfigurationWrap : IConfiguration
    {
        private Configuration _config = null;
        public ConfigurationWrap(Configuration config)
        {
            _config = config;
        }

        public AppSettingsSection AppSettings => _config.AppSettings;
    }
}
