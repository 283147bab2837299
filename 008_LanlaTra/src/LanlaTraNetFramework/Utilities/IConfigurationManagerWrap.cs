/*
 * Wraps the configuration manager: app settings, refreshing and getting sections by name, and
 * opening a mapped exe configuration from a path and a user level.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace LanlaTraNetFramework.Utilities
{
    public interface IConfigurationManagerWrap
    {
        NameValueCollection AppSettings { get; }
        void RefreshSection(string sectionName);
        object GetSection(string sectionName);
        IConfigurationWrap OpenMappedExeConfiguration(string path, ConfigurationUserLevel configurationUserLevel);
    }
}
