/*
 * Exposes only the app settings section of a loaded Configuration through an interface.
 */
using System.Configuration;

namespace DalteNo.Wrappers {
	public class ConfigurationWrap : IConfigurationWrap {
		private readonly Configuration config;

		public ConfigurationWrap(Configuration config) {
			this.config = config;
		}

		public AppSettingsSection AppSettings => config.AppSettings;
	}
}
