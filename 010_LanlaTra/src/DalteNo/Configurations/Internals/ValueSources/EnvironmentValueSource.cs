/*
 * Collects environment variables whose names start with TELRARIO__, in any letter case, turns
 * their names into dotted setting keys, reports moved keys, and validates them. Validation issues
 * are stored in Issues and each is logged as a warning. Lookups go straight to the environment
 * through the wrapper rather than to the collected list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DalteNo.Configurations.Utilities;
using DalteNo.Configurations.Validation;
using DalteNo.Logs;
using DalteNo.Wrappers;
using NLog;

namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// Reads environment variables with the TELRARIO__ prefix as settings, for example
    /// TELRARIO__AGENT__LOGGER__LEVEL becomes agent.logger.level.
    /// </summary>
    public class EnvironmentValueSource : ValueSource
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(EnvironmentValueSource));
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IConfigValidator _configValidator;
        private readonly IMovedKeyLogger _movedKeyLogger;

        public EnvironmentValueSource(IEnvironmentWrap environmentWrap,
                                      IConfigValidator configValidator,
                                      IMovedKeyLogger movedKeyLogger)
        {
            _environmentWrap = environmentWrap;
            _configValidator = configValidator;
            _movedKeyLogger = movedKeyLogger;
        }

        public override void Initialize()
        {
            IDictionary environmentVariables = _environmentWrap.GetEnvironmentVariables();

            var settings = new List<ConfigSetting>();

            foreach (System.Collections.DictionaryEntry envVar in environmentVariables)
            {
                // Entries whose key is not a string are skipped; the prefix test ignores case, so
                // telrario__x also matches.
                if (envVar.Key is string key &&
                    key.StartsWith("TELRARIO__", StringComparison.OrdinalIgnoreCase))
                {
                    // UserKey keeps the variable name as written, while Key holds the translated
                    // dotted form.
                    var setting = new ConfigSetting(TranslateEnvironmentKeyToConfigKey(key)) { Value = envVar.Value as string, UserKey = key };
                    settings.Add(setting);
                }
            }

            // With no prefixed variables, the method returns before validation and IsInitialized
            // is left unset.
            if (settings.Count == 0)
            {
                return;
            }

            // Moved keys are logged before validation, so both run on the same list of settings.
            LogMovedKeys(settings);

            Issues = _configValidator.Validate(settings, "environment");

            foreach (var issue in Issues)
            {
                // The method group is passed, so the message text comes from each issue's
                // ToString.
                Logger.Warn(issue.ToString);
            }

            IsInitialized = true;
        }

        /// <summary>
        /// Reads the environment variable named by the key's environment spelling, for example
        /// TELRARIO__AGENT__LOGGER__LEVEL; an empty variable counts as not set.
        /// </summary>
        public override bool TryGetValue(string key, out string value)
        {
            // A null or empty value returns false.
            value = _environmentWrap.GetEnvironmentVariable(key);
            return !string.IsNullOrEmpty(value);
        }

        private string TranslateEnvironmentKeyToConfigKey(string key)
        {
            // Substring by prefix length works whatever the prefix case. For example
            // TELRARIO__Foo__Bar_Baz becomes Foo__Bar_Baz, then Foo.Bar_Baz, then foo.bar_baz;
            // single underscores stay. Three underscores, as in A___B, become A._B because the
            // replacement runs left to right.
            return key.Substring("TELRARIO__".Length) // Get rid of the env prefix
                      .Replace("__", ".")             // Turn double underscore into dots.
                      .ToLower();                     // Lowercase all the keys.
        }

        private void LogMovedKeys(List<ConfigSetting> settings)
        {
            foreach (var setting in settings)
            {
                // Each setting is passed with "environment" as its origin label.
                _movedKeyLogger.LogKeyIfMoved(setting.Key, setting, "environment");
            }
        }
    }
}
