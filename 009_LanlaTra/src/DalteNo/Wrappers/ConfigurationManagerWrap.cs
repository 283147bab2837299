/*
 * Forwards app settings, section lookup and section refresh to the static ConfigurationManager
 * behind an interface.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace DalteNo.Wrappers {
	public class ConfigurationManagerWrap : IConfigurationManager {

		public NameValueCollection AppSettings => ConfigurationManager.AppSettings;

		public object GetSection(string sectionName) {
			return ConfigurationManager.GetSection(sectionName);
		}

		public void RefreshSection(string sectionName) {
			ConfigurationManager.RefreshSection(sectionName);
		}

		/// <summary>
		/// Opens an arbitrary config file by mapping it as the exe config file. The result is
		/// wrapped, so callers see only its app settings.
		/// </summary>
		public IConfigurationWrap OpenMappedExeConfiguration(string path, ConfigurationUserLevel configurationUserLevel) {
			var exeConfigurationFileMap = new ExeConfigurationFileMap {
				ExeConfigFilename = path
			};
			var configuration = ConfigurationManager.OpenMappedExeConfiguration(exeConfigurationFileMap, configurationUserLevel);
			return new ConfigurationWrap(configuration);
		}
	}
}
