using System.Collections.Specialized;
using System.Configuration;

namespace DalteNo.Wrappers
{
    /// <summary>
    /// A seam over System.Configuration.ConfigurationManager, so that code reading the
    /// application's config file can be tested without one.
    /// </summary>
    public interface IConfigurationManager
    {
        NameValueCollection AppSettings { get; }

        object GetSection(string sectionName);

        void RefreshSection(string sectionName);

        IConfigurationWrap OpenMappedExeConfiguration(string path, ConfigurationUserLevel configurationUserLevel);
    }
}
