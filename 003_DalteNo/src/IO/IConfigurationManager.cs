/*
 * Declares the configuration operations callers use: app settings, looking up and refreshing a
 * section, and opening a mapped configuration file by path.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace DalteNo.IO
{
    public interface IConfigurationManager
    {
        NameValueCollection AppSettings { get; }
        void RefreshSection(string sectionName);
        object GetSection(string sectionName);
        IConfiguration OpenMappedExeConfiguration(string path, ConfigurationUserLevel configurationUserLevel);
    }
}
