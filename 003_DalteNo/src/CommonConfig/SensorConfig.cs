using DalteNo.Config;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using DalteNo.CommonConfig.Providers;

namespace DalteNo.CommonConfig
{
	/// <summary>
	/// A class that houses common TeamServer managed config settings
	/// </summary>
	public class SensorConfig
	{
		/// <summary>
		/// constructor to initialize the dictionary
		/// </summary>
		public SensorConfig()
		{
			Values = new SerializableDictionary<string, string>();
		}

		/// <summary>
		/// This is the current set of agent common config
		/// </summary>
		public SerializableDictionary<string, string> Values { get; set; }
	}

	/// <summary>
	/// A helper class for creating the appropriate SensorConfig for a given application.  It uses the CachingConfigProvider
	/// to pull the raw config values, then only keeps the config values that are currently allowed to be set as sensor specific.
	/// </summary>
	public static class SensorConfigFactory
	{
		/// <summary>
		/// Creates a SensorConfiguration from a CachingConfigProvider object.  Only config values that are currently setable as
		/// SensorConfig per application are included.
		/// </summary>
		/// <param name="configCache"></param>
		/// <param name="server"></param>
		/// <param name="app"></param>
		/// <returns></returns>
		public static SensorConfig Create(CachingConfigProvider configCache, string server, string app)
		{
			var sensorConfig = new SensorConfig();

			// get the set of configkeys that are allowed
			var sensorSettings = new HashSet<string>();
			var provider = configCache.GetConfigProvider();
			// Fills the set with the allowed keys, so only keys the provider lists can reach the
			// result.
			provider.AddConfigKeysToSet(sensorSettings);

			// Gather the values that apply to this application
			foreach (var key in sensorSettings)
			{
				object value = null;
				if (provider.GetValue(key, out value, server, app))
				{
					if (value != null)
					{
						string strValue = value as string;
						// Values that are not strings, and empty strings, are dropped rather than
						// stored.
						if (!string.IsNullOrEmpty(strValue))
						{
							sensorConfig.Values.Add(key, strValue);
						}
					}
				}
			}
			return sensorConfig;
		}
	}
}
