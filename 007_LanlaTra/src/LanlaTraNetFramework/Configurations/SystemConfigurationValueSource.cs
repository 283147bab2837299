/*
 * Reads values from the application's appSettings section and, during Initialize, gathers those
 * whose keys start with the telrario. prefix for validation. Initialize lowercases each such key
 * after the prefix and keeps the raw key as UserKey. It then logs keys reported as moved, runs the
 * validator and warns about each issue before marking the source initialized. TryGetValue looks
 * keys up directly, with no prefix handling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Configurations.Utilities;
using DalteNo.Configurations.Validation;
using NLog;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;

namespace LanlaTraNetFramework.Configurations
{
	public class SystemConfigurationValueSource : ValueSource
	{
		private const string AppSettingsTelrarioKeyPrefix = "telrario.";

		private static readonly ILogger Logger = NLogManager.CreateLogger("SystemConfigurationValueSource");

		private readonly Utilities.IConfigurationManagerWrap _configManager;
		private readonly IConfigValidator _configValidator;
		private readonly IMovedKeyLogger _movedKeyLogger;

		public SystemConfigurationValueSource(Utilities.IConfigurationManagerWrap configManager, IConfigValidator configValidator, IMovedKeyLogger movedKeyLogger)
		{
			_configManager = configManager;
			_configValidator = configValidator;
			_movedKeyLogger = movedKeyLogger;
		}

		public override bool TryGetValue(string key, [NotNullWhen(true)] out string? value)
		{
			try
			{
				value = _configManager.AppSettings[key];
				// An empty value counts as absent, so callers such as the provider move on to
				// their next translated key.
				return !string.IsNullOrEmpty(value);
			}
			catch (Exception e)
			{
				// A failed read is logged and reported as a missing value instead of propagating.
				Logger.Warn(e, $"Error retrieving value for {key}.");
				value = null;
				return false;
			}
		}
		public override void Initialize()
		{
			var supportedKeys = new List<ConfigSetting>();

			foreach (string key in _configManager.AppSettings.AllKeys)
			{
				if (key.StartsWith(AppSettingsTelrarioKeyPrefix, StringComparison.OrdinalIgnoreCase))
				{
					var translatedKey = TranslateAppSettingKeyToConfigKey(key);

					var value = _configManager.AppSettings[key];
					var setting = new ConfigSetting(translatedKey, null)
					{
						Value = value,
						UserKey = key
					};

					supportedKeys.Add(setting);
				}
			}

			// With no prefixed keys the method returns early, skipping validation and leaving
			// IsInitialized unset.
			if (supportedKeys.Count <= 0)
			{
				return;
			}

			LogMovedKeys(supportedKeys);
			Issues = _configValidator.Validate(supportedKeys, "netframework-system-configuration", false);

			foreach (var issue in Issues)
			{
				// The lambda defers building the issue text until the logger needs it.
				Logger.Warn(() => issue.ToString());
			}

			IsInitialized = true;
		}

		private void LogMovedKeys(List<ConfigSetting> settings)
		{
			foreach (var setting in settings)
			{
				_movedKeyLogger.LogKeyIfMoved(setting.Key, setting, "netframework-system-configuration");
			}
		}

		private string TranslateAppSettingKeyToConfigKey(string key)
		{
			// The prefix is cut by length because the match ignored case, so "Telrario.Agent.Name"
			// becomes "agent.name".
			return key.Substring(AppSettingsTelrarioKeyPrefix.Length).ToLower();
		}
	}
}
