using System.Collections.Generic;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Translators;
using DalteNo.Configurations.Validation;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Configurations.Utilities
{
	public class MovedKeyLogger : IMovedKeyLogger
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("MovedKeyLogger");

		private readonly IChangedKeyMap _changedKeyMap;
		private readonly HashSet<string> _validKeys;

		public MovedKeyLogger(KeyGenerator keyGenerator, IChangedKeyMap changedKeyMap)
		{
			_changedKeyMap = changedKeyMap;
			_validKeys = new HashSet<string>(keyGenerator.Keys());
		}

		public void LogKeyIfMoved(string key, ConfigSetting setting, string source)
		{
			// Only keys the KeyGenerator knows about are checked for a rename.
			if (!_validKeys.Contains(key))
				return;

			// The out value is the replacement key shown to the user; keys with no mapping log
			// nothing.
			if (!_changedKeyMap.TryGetOldKey(key, out var newKey))
				return;

			// Prefer the spelling the user actually wrote, falling back to the normalized key.
			var userKey = setting.UserKey ?? key;
			var sourceName = ConfigIssue.GetFriendlySourceName(source);

			newKey = GetNewKeyForDialect(newKey, source);

			if (setting is YamlSetting yamlSetting) // YAML includes line/col info for better messages.
			{
				// LogMessageGenerator builds the string only if Warn is enabled.
				Logger.Warn(new LogMessageGenerator(() => $"A deprecated key '{userKey}' was read (line:{yamlSetting.Line}, col:{yamlSetting.KeyColumn}) from {sourceName}. Please use '{newKey}' instead."));
			}
			else
			{
				Logger.Warn(new LogMessageGenerator(() => $"A deprecated key '{userKey}' was read from {sourceName}. Please use '{newKey}' instead."));
			}
		}

		private string GetNewKeyForDialect(string newKey, string source)
		{
			// Generate a message for the new key based on the dialect they're using.
			if (source == "environment")
			{
				// Example: "api.agent_logs.enable" becomes "TELRARIO__API__AGENT_LOGS__ENABLE".
				return "TELRARIO__" + newKey.Replace(".", "__").ToUpperInvariant();
			}

			if (source == "netframework-system-configuration")
			{
				// Other sources are compared by exact string, so any other source name falls
				// through and gets the key unchanged.
				return "telrario." + newKey;
			}

			// YAML keys are the same as ours, so we can leave the new key as is.
			return newKey;
		}
	}
}
