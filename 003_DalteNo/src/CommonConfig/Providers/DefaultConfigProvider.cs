/*
 * Loads an embedded YAML resource once, at construction, into a string dictionary and answers
 * every lookup from it. GetValue and AddConfigKeysToSet both read that dictionary, which nothing
 * here modifies afterwards. The change-monitoring members do nothing, the version stays 0, and
 * this class never raises ConfigChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DalteNo.Configurations.Util;
using DalteNo.Contsants;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;

namespace DalteNo.CommonConfig.Providers
{
    /// <summary>
    /// Provides defaults for all customizable telrario config keys.
    /// </summary>
    public class DefaultConfigProvider : IConfigProvider
    {
        /// <summary>
        /// Manifest resource name passed to GetManifestResourceStream; it must match the embedded
        /// resource's manifest name exactly.
        /// </summary>
        public const string DEFAULT_CONFIG_FILENAME = "DalteNo.CommonConfig.default.yaml";

        private Dictionary<string,string> _defaults;

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;
        
        public DefaultConfigProvider()
        {
            var assembly = typeof(DefaultConfigProvider).Assembly;
            // The using block disposes the stream once parsing finishes; GetManifestResourceStream
            // returns null when no resource has that name.
            using (var stream = assembly.GetManifestResourceStream(DEFAULT_CONFIG_FILENAME))
            {
                if (stream == null)
                {
                    // Construction fails here rather than leaving _defaults null, which GetValue
                    // and AddConfigKeysToSet would dereference.
                    throw new FileNotFoundException(
                        "Failed to find '" + DEFAULT_CONFIG_FILENAME + "' in assembly:" + assembly.FullName);
                }

                _defaults = YamlParser.ParseCommonConfigIntoDictionary(stream);
            }
        }
        
        /// <summary>
        /// Returns the value of the named config key.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="features"></param>
        /// <param name="appSettings"></param>
        /// <returns></returns>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            // Only an exact key match is tried; features and appSettings are ignored, and there is
            // no ChangedKeyMap fallback.
            if (_defaults.TryGetValue(name, out var val))
            {
                value = val;
                return true;
            }

            value = null;
            return false;
        }

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            // Every default key is added; the HashSet ignores keys already added by other
            // providers.
            foreach (var key in _defaults.Keys)
            {
                configKeys.Add(key);
            }
        }
        
        /// <summary>
        /// Defaults never change
        /// </summary>
        public void StartMonitoringForChanges()
        {
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
        }

        public void UpdateConfig(Serialization.SerializableDictionary<string, string> values)
        {
        }

        public int GetConfigVersion()
        {
            // Defaults are fixed after construction, so the version never moves from 0.
            return 0;
        }
    }
}
