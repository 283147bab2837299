using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Translators;
using DalteNo.Configurations.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Configurations.Validation
{
	/// <summary>
	/// This class is responsible for evaluating validity of config settings.
	/// It catches unrecognized configurations and invalid values for valid configurations.
	/// </summary>
	public class ConfigValidator : IConfigValidator
	{
		private readonly IConfigKeySource _configKeySource;
        private readonly IChangedKeyMap _changedKeyMap;
		private readonly IValueConvertersContainer _configValueConverter;
		private readonly ICsvValidator _csvValidator;
		private readonly IMetadataValidator _metadataValidator;
        private readonly ITelrarioUrlValidator _telrarioUrlValidator;

		public ConfigValidator(
			IConfigKeySource configKeySource,
			IValueConvertersContainer configValueConverter,
			ICsvValidator csvValidator,
			IMetadataValidator metadataValidator,
            IChangedKeyMap changedKeyMap,
            ITelrarioUrlValidator telrarioUrlValidator)
		{
			_configKeySource = configKeySource;
			_configValueConverter = configValueConverter;
			_csvValidator = csvValidator;
			_metadataValidator = metadataValidator;
            _changedKeyMap = changedKeyMap;
            _telrarioUrlValidator = telrarioUrlValidator;
        }

		/// <summary>
		/// Validates the passed settings against the valid configuration keys, producing a list
		/// of config issues describing the invalid settings, if any.
		/// </summary>
		/// <param name="settings">The config settings to validate.</param>
		/// <param name="source">The source of the config, such as TELRARIO_CONFIG_PATH.</param>
		/// <param name="checkGlobalSettings">TRUE for global validation (includes cross-checking keys). Defaults to FALSE.</param>
		/// <returns>A list of encountered problems with configuration values.</returns>
		public List<ConfigIssue> Validate(
			List<ConfigSetting> settings,
			string source, 
			bool checkGlobalSettings = false)
		{
			List<ConfigIssue> issues = new List<ConfigIssue>();
			Dictionary<string, ConfigKeyAttribute> keys = _configKeySource.GetKeys();
			List<string> parentNodes = _configKeySource.GetParentNodeNames();

			foreach (ConfigSetting setting in settings)
			{
				// Keys are lowercased before lookup, so a key matches regardless of the casing
				// used in the config source. The key source must therefore store its names in
				// lower case or they never match.
				string key = setting.Key.ToLowerInvariant();
				ConfigKeyAttribute configKey;

				//check the setting is actually a setting key
				if (keys.TryGetValue(key, out configKey))
				{
					string error;

					//check the config value is valid for the config key
					ConfigErrorType error_type = ValidateValue(key, setting.Value, configKey, out error);

					if (error_type != ConfigErrorType.None)
					{
						ConfigIssue issue = new ConfigIssue(
							error_type,
							setting,
							configKey,
							source,
							error);

						issues.Add(issue);
					}
				}

				//the config key is not recognised
				else
				{
					// Parent node names such as section headers are not settings themselves, so
					// they are skipped rather than reported as unrecognized.
					if (!parentNodes.Contains(key))
					{

                        string newKey;
                        // A key found in the changed key map is treated as known and raises no
                        // issue here, even though it has no entry in the current key set.
                        if(!_changedKeyMap.TryGetOldKey(key, out newKey))
                        {
                            ConfigIssue issue = new ConfigIssue(ConfigErrorType.UnrecognizedKey, setting, null, source, null);
                            issues.Add(issue);
                        }

					}
				}
			}


			//if we are checking all cross dependent global settings
			if (checkGlobalSettings)
			{
				/*
				 * if session ID is specified, session metadata must not also be
				 * specified. They cannot be specified together
				 */

				//does session ID exist?
				ConfigSetting sessionIDConfig = settings.FirstOrDefault(s => s.Key.ToLowerInvariant() == "application.session_id");

				//if session ID exists, check whether a session metadata setting also exists
				if(sessionIDConfig != null
			      && settings.Exists(s => s.Key.ToLowerInvariant() == "application.session_metadata"))
				{
					// This indexer throws if the key source has no "application.session_id" entry,
					// so that key must stay defined in the key source.
					ConfigIssue mutualExclusiveIssue = new ConfigIssue(ConfigErrorType.MutuallyExclusiveSessionKeys,
					                                                   sessionIDConfig,
					                                                   keys["application.session_id"],
					                                                   source,
					                                                   null);

					issues.Add(mutualExclusiveIssue);
				}
			}


			return issues;
		}

		/*
		 * Checks that the configuration value is valid in the context of the key it has been
		 * set up on. Returns a config error type if invalid.
		 */
		private ConfigErrorType ValidateValue(string key, string value, ConfigKeyAttribute configKey, out string error)
		{
			error = null;

			//null values are not validated
			if (value == null)
			{
				// A null value is accepted for every key, including enum, URL, CSV and metadata
				// keys.
				return ConfigErrorType.None;
			}

			//validate that the value is in the supported values for the key if it is an enum type
			if (configKey.SupportedValues != null)
			{
				// The comparison is ordinal and case-sensitive, so "True" does not match a
				// supported value of "true". A key with supported values skips every later check,
				// including type conversion.
				if (!configKey.SupportedValues.ToList().Contains(value))
				{
					return ConfigErrorType.InvalidValue;
				}

				return ConfigErrorType.None;
			}

			//check that URI values are well formed
			if (key == "api.url")
			{
				// The URL check falls through on success, so a valid URL still goes on to the CSV,
				// metadata and type conversion checks below.
				if (!_telrarioUrlValidator.IsValid(value, out error))
				{
					return ConfigErrorType.InvalidUriValue;
				}
			}

			//check that CSV values are valid
			if (IsCsvValue(key))
			{
				if (!_csvValidator.IsValid(value, out error))
				{
					return ConfigErrorType.InvalidCsvValue;
				}
			}


			//check that the metadata value is valid
			if (IsMetadataValue(key))
			{
				if (!_metadataValidator.IsValid(value, out error))
				{
					return ConfigErrorType.InvalidMetadataValue;
				}
			}

            //Ints have a special case due to having number formatting in configs
            if (configKey.Type == typeof (int))
			{
				// Underscores act as digit separators, so "10_000" is converted as 10000. Only int
				// keys get this; other numeric types keep their underscores.
				value = value.Replace("_", "");
			}

			//if the value cannot be converted to the given type, consider it invalid
			object convertedValue;
			// Conversion runs last, so a value that passes a format check can still fail here if
			// it does not fit the key's declared type.
			if (!_configValueConverter.TryConvert(configKey.Type, value, out convertedValue))
			{
				return ConfigErrorType.InvalidValue;
			}

			return ConfigErrorType.None;
		}

		/*
		 * A static list of key names that are CSV.
		 */
		private static bool IsCsvValue(string keyName)
		{
			return keyName == "assess.tags"
				   || keyName == "inventory.tags"
				   || keyName == "application.tags"
				   || keyName == "server.tags";
		}

		/*
		 * A static list of keys that hold metadata values.
		 */
		private static bool IsMetadataValue(string keyName)
		{
			return keyName == "application.metadata"
			       || keyName == "application.session_metadata";
		}
	}
}
