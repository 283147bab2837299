using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using DalteNo.Utilities;
using DalteNo.Logs;

namespace DalteNo.Config
{
	/// <summary>
	/// Represents an IConfigSource that stores config values in a .config file. This source will look in
	/// the .config file of the running process by default, but this behavior can be overriden
	/// by using the config file path argument in the appropriate constructor.
	/// </summary>
	public class FileConfigSource : IConfigSource, IDisposable
	{
		private string _configFilePath = null;
		private FileSystemWatcher _fileWatcher = null;
		private FileConfigValues _values = null;

		/// <summary>
		/// Triggered when config values change
		/// </summary>
		public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged = delegate { };

		/// <summary>
		/// Current values from the config source
		/// </summary>
		public BaseConfigValues Values { get { return _values; } }

		/// <summary>
		/// Values that have been overwritten via the OverrideConfigValue method -
		/// <para/>These get reapplied when the config changes
		/// </summary>
		private System.Collections.Generic.Dictionary<string, string> _overwrittenValues = new System.Collections.Generic.Dictionary<string,string>();

		/// <summary>
		/// Creates a FileConfigSource watching the default config file
		/// </summary>
		public FileConfigSource()
		{
			// This is the .config file of the current AppDomain, for example web.config under IIS.
			_configFilePath = (AppDomain.CurrentDomain.GetData("APP_CONFIG_FILE") as string);
			_values = new FileConfigValues();
		}

		/// <summary>
		/// Gets the current values of the config source. As new values are fetched from
		/// the source, the IConfigValue instance of previous values will not change
		/// </summary>
		public BaseConfigValues GetValues()
		{
			return _values;
		}

		/// <summary>
		/// Start watching for changes to the config file
		/// </summary>
		public void StartMonitoringForChanges()
		{
			try
			{
				// When the file is missing, no watcher is created and later edits never trigger a
				// reload.
				if(File.Exists(_configFilePath))
				{
					// FileSystemWatcher watches a directory, so it is pointed at the file's folder
					// and the filter narrows it down to this one file name.
					var path = Path.GetDirectoryName(_configFilePath) + "\\";
					var filter = Path.GetFileName(_configFilePath);
					_fileWatcher = new FileSystemWatcher(path);
					_fileWatcher.Filter = filter;
					_fileWatcher.Changed += AppConfigFileChanged;
					_fileWatcher.EnableRaisingEvents = true;
				}
				else
				{
					Logging.LogError(".config file does not exist!?! '{0}'", _configFilePath);
				}
			}
			catch(Exception e)
			{
				Logging.LogError("Error starting FileSystemWatcher for:{0}. Error:{1}", _configFilePath, e.Message);
			}
		}

		/// <summary>
		/// This overrides config values loaded from disk, but gets erased on .config change
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void OverrideConfigValue(string key, string value)
		{
			// Stored our value separately so that a .config reload will reapply it
			_overwrittenValues[key] = value;
			// Overwrite the real value so that it takes effect in this run
			Values.OverrideConfigValue(key, value);
		}

		/// <summary>
		/// Reloads the config values when the .config file changes and notifies listeners of modified keys
		/// </summary>
		private void AppConfigFileChanged(object sender, FileSystemEventArgs e)
		{
			Logging.LogDebug("Service config file changed: {0}", e.FullPath);
			// The cached appSettings section must be refreshed before the new FileConfigValues is
			// built, or it would read stale values.
			RefreshAppSettings();

			var newValues = new FileConfigValues();
			// Reapply the values that were overridden in code
			foreach (var key in _overwrittenValues.Keys)
			{
				newValues.OverrideConfigValue(key, _overwrittenValues[key]);
			}

			var comparison = _values.Compare(newValues);
			if (!comparison.AreEquivalent)
			{
				Logging.LogDebug("Service config updated. New values for: {0}", string.Join(",", comparison.ModifiedValueKeys.ToArray()));
				// The new set replaces the old one only when a known key differs, and only then do
				// listeners get the list of modified keys.
				_values = newValues;
				ConfigChanged?.Invoke(this, new ConfigValuesChangedEventArgs(comparison.ModifiedValueKeys));
			}
		}

		/// <summary>
		/// Refreshes the appSettings section, retrying once if the file is still being written
		/// </summary>
		private static void RefreshAppSettings()
		{
			try
			{
				// The wait lets the writer finish, since Changed can fire while the file is still
				// being written. A file that is still locked or half-written gets one retry after
				// 10 more seconds.
				System.Threading.Thread.Sleep(1000);
				ConfigurationManager.RefreshSection("appSettings");
			}
			catch (ConfigurationException)
			{
				try
				{
					System.Threading.Thread.Sleep(10000);
					ConfigurationManager.RefreshSection("appSettings");
				}
				catch (ConfigurationException e)
				{
					// If the retry also fails, the error is only logged and the reload goes on
					// with whatever section the ConfigurationManager still holds.
					Logging.LogError("Error refreshing appSettings from .config. Error:'{0}'. StackTrace:{1}", e.Message, e.StackTrace);
				}
			}
		}

		/// <summary>
		/// Protects the appsetting application section in the service .config
		/// </summary>
		public void ProtectCredentials()
		{
			// Encrypt credentials if necessary
			if (CoreConfig.Instance.EncryptProtectedSettings)
			{
				NameValueCollection col = System.Configuration.ConfigurationManager.GetSection( "DotnetAgent.Protected" ) as NameValueCollection;
				if ( col != null )
				{
					// check each entry... if they are all blank then ignore because the seciton json is
					// returning empty name value pairs
					bool BlankProtectedSettings = true;
					// A section whose entries are all empty is left unencrypted, so that blank
					// name/value pairs do not trigger a file rewrite.
					for ( int i = 0; i < col.Count; i++ )
					{
						if (!String.IsNullOrEmpty( col[i] ))
						{
							BlankProtectedSettings = false;
							break;
						}
					}

					if (BlankProtectedSettings)
					{
						Logging.LogDebug(string.Format("ProtectConfigurationSection: Configuration section [{0}] only has blank entries. Skipping encryption.", "DotnetAgent.Protected"));
					}
					else
					{
						ProtectConfigurationSection("DotnetAgent.Protected");
					}
				}
			}
		}

		private static void ProtectConfigurationSection(string configSectionName)
		{
			System.Configuration.Configuration config = null;

			try
			{
				// This opens the executable's own .config file, which is not necessarily the file
				// given by the AppDomain that the watcher uses.
				config = System.Configuration.ConfigurationManager.OpenExeConfiguration( System.Configuration.ConfigurationUserLevel.None );
			}
			catch (ConfigurationErrorsException e)
			{
				Logging.LogError("ProtectConfigurationSection: Exception encountered while opening the service configuration. Ensure the file is not open by another program. " + "\r\n" + "\r\n" + e.ToString());
			}

			if (config == null)
			{
				Logging.LogWarning("ProtectConfigurationSection: Could not load configuration");
				return;
			}

			ConfigurationSection section = config.GetSection(configSectionName);

			if (section == null)
			{
				Logging.LogWarning("ProtectConfigurationSection: Configuration section [" + configSectionName + "] is missing.");
				return;
			}
			else if (section.SectionInformation.IsProtected)
			{
				Logging.LogVerbose("ProtectConfigurationSection: Configuration section [" + configSectionName + "] is already protected.");
				return;
			}
			else if (section.ElementInformation.IsLocked)
			{
				Logging.LogError("ProtectConfigurationSection: Configuration section [" + configSectionName + "] is locked.  The section cannot be protected.");
				return;
			}

			Logging.LogDebug(string.Format("ProtectConfigurationSection: {0} is not protected. The service will now encrypt this section of the configuration.", configSectionName));

			try
			{
				// DPAPI user-level protection ties the ciphertext to the account doing the
				// encryption, so only that account can decrypt the section.
				section.SectionInformation.ProtectSection("DpapiUserProvider");

				// Ensure the section will save
				section.SectionInformation.ForceSave = true;
				// Saving rewrites the .config file, and the watcher then raises a Changed event
				// and a reload.
				config.Save(ConfigurationSaveMode.Full);

				Logging.LogVerbose(string.Format("ProtectConfigurationSection: The {0} section of the configuration is now protected.", configSectionName));
			}
			catch (ConfigurationErrorsException e)
			{
				Logging.LogError(string.Format("ProtectConfigurationSection: Exception encountered while encrypting the {0} section of the service configuration: " + "\r\n" + "\r\n", configSectionName) + e.ToString());
			}
		}

		# region IDisposable Support
		private bool _disposed = false;

		/// <summary>
		/// Stops watching the config file
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the config file watcher
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}
			// Only the managed watcher is released, and a second Dispose call does nothing.
			if (disposing && _fileWatcher != null)
			{
				_fileWatcher.Dispose();
				_fileWatcher = null;
			}
			_disposed = true;
		}
		#endregion
	}
}
