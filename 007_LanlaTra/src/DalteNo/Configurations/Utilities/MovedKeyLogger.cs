/*
 * Warns through NLog when a configuration key read from some source has an entry in the
 * changed-key map, naming the key as the user wrote it and the replacement to use. The constructor
 * copies the key generator's keys into a set once. For each setting, LogKeyIfMoved filters on that
 * set, looks up the map, rewrites the replacement into the source's spelling, and adds the YAML
 * position when the setting has one.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Translators;
using DalteNo.Configurations.Validation;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Configurations.Utilities
{
    /// <inheritdoc/>
    public class MovedKeyLogger : IMovedKeyLogger
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("MovedKeyLogger");
        private readonly IChangedKeyMap _changedKeyMap;
        private readonly HashSet<string> _validKeys;

        /// <summary>Creates an instance of this class.</summary>
        /// <param name="keyGenerator">dependency injected <see cref="KeyGenerator"/></param>
        /// <param name="changedKeyMap">dependency injected <see cref="IChangedKeyMap"/></param>
        public MovedKeyLogger(KeyGenerator keyGenerator, IChangedKeyMap changedKeyMap)
        {
            _changedKeyMap = changedKeyMap;
            // Keys() is enumerated once here, so later lookups are constant-time set checks.
            _validKeys = new HashSet<string>(keyGenerator.Keys());
        }

        /// <inheritdoc/>
        public void LogKeyIfMoved(string key, ConfigSetting setting, string source)
        {
            // Keys unknown to the generator are skipped before the map is consulted.
            if (!_validKeys.Contains(key))
            {
                return;
            }
            // No map entry means the key is current, so nothing is logged.
            if (!_changedKeyMap.TryGetOldKey(key, out var newKey))
            {
                return;
            }

            // Prefers the spelling the user typed, e.g. 'telrario.logger.path', over the internal
            // key.
            var userKey = setting.UserKey ?? key;

            newKey = GetNewKeyForDialect(newKey, source);

            var sourceName = ConfigIssue.GetFriendlySourceName(source);
            // Only YamlSetting carries positions, which are 0-based; other settings get the
            // shorter message.
            if (setting is YamlSetting yamlSetting)
            {
                // Passing a lambda defers building the message until it is actually needed.
                Logger.Warn(() => $"A deprecated key '{userKey}' was read (line:{yamlSetting.Line}, col:{yamlSetting.KeyColumn}) from {sourceName}. Please use '{newKey}' instead.");
            }
            else
            {
                Logger.Warn(() => $"A deprecated key '{userKey}' was read from {sourceName}. Please use '{newKey}' instead.");
            }
        }

        private string GetNewKeyForDialect(string newKey, string source)
        {
            if (source == "environment")
            {
                // Dots become double underscores and the name is upper-cased, e.g. "logger.path"
                // gives "TELRARIO__LOGGER__PATH".
                return $"TELRARIO__{newKey.Replace(".", "__").ToUpperInvariant()}";
            }
            if (source == "netframework-system-configuration")
            {
                // e.g. "logger.path" gives "telrario.logger.path".
                return $"telrario.{newKey}";
            }

            // Any other source, such as YAML, receives the mapped key unchanged.
            return newKey;
        }
    }
}
