using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Runtime.CompilerServices;
using DalteNo.Utilities;
using DalteNo.Logs;

namespace DalteNo.Config
{
	/// <summary>
	/// FileConfigValues instanecs are immutable. Config value retrievals are performed
	/// at the time of instnace creation. A new instance should be instantiated whenever
	/// the current values are needed.
	/// </summary>
	public class FileConfigValues : BaseConfigValues
	{
		private Dictionary<string, string> _values = new Dictionary<string,string>();
		private List<string> _keysWithValue = new List<string>();

		/// <summary>
		/// Gets the current set of valid config values for this config model
		/// </summary>
		public FileConfigValues()
		{
			// Only keys listed in ConfigConstants.AppSettings.AllKeys are captured; a missing key
			// is stored as null.
			foreach(var key in ConfigConstants.AppSettings.AllKeys)
			{
				// Populate the protected values from a separate place
				if (key == "ProxyUser" || key == "ProxyPass")
				{
					_values[key] = GetValueFromProtectedSection(key);
				}
				else
				{
					_values[key] = GetValueFromFile(key);
				}
			}
			// This records every key that is present in appSettings, including keys that are not
			// in AllKeys.
			foreach (var key in ConfigurationManager.AppSettings.Keys)
			{
				_keysWithValue.Add(key.ToString());
			}
		}

		/// <summary>
		/// Compares the config values of one instance of FileConfigValues to another - usually the newly loaded
		/// set with the previously managed set - according to our set of valid values. This does not yet compare
		/// against transient/overriden values in the config instance on which the function is called.
		/// </summary>
		public override ConfigComparison Compare(BaseConfigValues configValues)
		{
			var comparison = new ConfigComparison();

			// Only compare with other FileSystemConfigValues
			FileConfigValues compareValues = configValues as FileConfigValues;
			if(compareValues == null)
			{
				throw new ArgumentException("Cannot compare FileConfigValues with other types of config values");
			}

			// Compare only the values of the keys that we know about
			foreach(var key in ConfigConstants.AppSettings.AllKeys)
			{
				string value1 = null;
				string value2 = null;
				_values.TryGetValue(key, out value1);
				compareValues._values.TryGetValue(key, out value2);

				// This is an ordinal string comparison; a null value and an empty value count as
				// different.
				if (value1 != value2)
				{
					comparison.AreEquivalent = false;
					comparison.ModifiedValueKeys.Add(key);
				}
			}

			return comparison;
		}

		/// <summary>
		/// Get a raw string config value from this instance for a specific key. Type conversions and
		/// default value handling are not performed here.
		/// </summary>
		public override string GetConfigValue(string keyName)
		{
			string value = null;
			if (_values.TryGetValue(keyName, out value))
			{
				return value;
			}

			// Keys that were never captured come back as empty, while captured keys whose value
			// was null come back as null.
			return string.Empty;
		}

		/// <summary>
		/// Determine whether a .config file contains an appSetting with a given key.
		/// </summary>
		public override bool HasValueForSetting(string name)
		{
			// This reflects only appSettings when the values were loaded; overrides and the
			// protected section are not included.
			return _keysWithValue.Contains(name);
		}

		/// <summary>
		/// Gets a config value from the config source file.
		/// </summary>
		/// <param name="keyName">The key of the appSetting to retrieve</param>
		private static string GetValueFromFile(string keyName)
		{
			// Get a value from the .config file for the given key
			string value = null;
			try
			{
				value = ConfigurationManager.AppSettings[keyName];
			}
			catch (Exception e)
			{
				Logging.LogError("Error reading agent configuration appSettings for key '{0}': {1}", keyName, e.Message);
			}

			return value;
		}

		/// <summary>
		/// Gets a config value from the protected section of the config source file.
		/// </summary>
		/// <param name="keyName">The key of the appSetting to retrieve</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string GetValueFromProtectedSection(string keyName)
		{
			try
			{
				var col =
				  System.Configuration.ConfigurationManager.GetSection( "DotnetAgent.Protected" ) as
				  NameValueCollection;
				if ( col != null )
					return col[keyName];
			}
			catch ( ConfigurationErrorsException e )
			{
				Logging.LogWarning(string.Format( "Protection error reading protected section for key:{0}. Error:{1}", keyName, e ));
				return string.Empty;
			}
			catch ( Exception e )
			{
				Logging.LogWarning(string.Format( "Error reading protected section for key:{0}. Error:{1}", keyName, e ));
				return string.Empty;
			}

			return string.Empty;
		}

		/// <summary>
		/// Temporarily override a value that we read from config files.  Any config change update will revert this change.
		/// </summary>
		public override void OverrideConfigValue(string key, string value)
		{
			// This changes the instance, so the "immutable" claim in the class summary does not
			// hold once an override is applied.
			_values[key] = value;
		}
	}
}
